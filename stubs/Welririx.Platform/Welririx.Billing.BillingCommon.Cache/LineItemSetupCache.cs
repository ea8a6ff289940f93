// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>The line-item setups a bill type has loaded, by key.</summary>
    public class LineItemSetupCache
    {
        private readonly Dictionary<int, ILineItemSetup> _setups = new Dictionary<int, ILineItemSetup>();

        public ILineItemSetup this[int key]
        {
            get
            {
                ILineItemSetup setup;
                return _setups.TryGetValue(key, out setup) ? setup : null;
            }
        }

        /// <summary>The setup of the key, loaded (BILLING.LINEITEMSETUP) on a miss.</summary>
        public Result TryGetValue(int key, IAccessUser user, out ILineItemSetup setup)
        {
            if (_setups.TryGetValue(key, out setup))
                return Result.Success;
            setup = ServerApplication.NewComponent<ILineItemSetup>(user);
            setup.LineItemSetupKey = key;
            var result = ((IComponent)setup).LoadByKey();
            if (result.IsSuccess)
                _setups[key] = setup;
            else
                setup = null;
            return result;
        }
    }
}
