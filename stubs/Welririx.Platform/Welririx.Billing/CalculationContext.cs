// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The bill run a service charge is calculated in.</summary>
    public class CalculationContext
    {
        public CalculationContext(IBillRun billRun)
        {
            BillRun = billRun;
        }

        public IBillRun BillRun { get; private set; }
    }
}
