namespace Welririx.Billing
{
    /// <summary>
    /// The billing-process context of a reconcile run, entered while its accounts are reconciled.
    /// </summary>
    public class ReconcileRunContext
    {
        public ReconcileRunContext(int reconcileRunKey)
        {
            ReconcileRunKey = reconcileRunKey;
        }

        public int ReconcileRunKey { get; private set; }
    }
}
