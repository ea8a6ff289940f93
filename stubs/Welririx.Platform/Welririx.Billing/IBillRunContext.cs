// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The bill run and bill an account is being billed in.</summary>
    public interface IBillRunContext
    {
        IAccountServiceCollection ProcessedServices { get; set; }
        IAccountService CurrentService { get; set; }
        IBill CurrentBill { get; }
        IBillRun BillRunInProcess { get; set; }
    }
}
