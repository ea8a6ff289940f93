// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>Families of bill types (BILLTYPE.BILLINGFAMILY); regular and final bills are family 4.</summary>
    public enum BillingFamily
    {
        Common = 1,
        Interim = 2,
        ForCustomerBills = 3,
        RegularAndFinal = 4
    }
}
