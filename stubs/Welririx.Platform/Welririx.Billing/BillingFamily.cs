// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Families of bill types (BILLTYPE.BILLINGFAMILY).</summary>
    public enum BillingFamily
    {
        RegularAndFinal = 1,
        Interim = 2,
        Common = 3,
        ForCustomerBills = 4
    }
}
