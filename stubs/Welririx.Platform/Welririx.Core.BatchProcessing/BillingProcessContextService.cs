// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>The billing process the current thread works in (for instance a reconcile run).</summary>
    public static class BillingProcessContextService
    {
        [ThreadStatic]
        private static object _current;

        public static object Current { get { return _current; } }

        public static void EnterContext(object context)
        {
            _current = context;
        }

        public static void ExitContext()
        {
            _current = null;
        }
    }
}
