// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core.Security;
using Welririx.Platform.Components;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Setups a process reads again and again (bill types, penalty tables), loaded once with the
    /// current user.
    /// </summary>
    public class CacheManager
    {
        private readonly Dictionary<DateTime, ProxyCache<int, IPenaltyTableCollection>> _penaltyTables = new Dictionary<DateTime, ProxyCache<int, IPenaltyTableCollection>>();

        public CacheManager()
        {
            BillTypeProxyCache = new ProxyCache<int, IBillType>(key => BillType.Load(UserSecurityService.CurrentUser, key));
        }

        public ProxyCache<int, IBillType> BillTypeProxyCache { get; private set; }

        /// <summary>The penalty tables by penalty code, as in effect on the date.</summary>
        public ProxyCache<int, IPenaltyTableCollection> GetPenaltyTablesProxyCache(DateTime effectiveDate)
        {
            lock (_penaltyTables)
            {
                ProxyCache<int, IPenaltyTableCollection> cache;
                if (!_penaltyTables.TryGetValue(effectiveDate.Date, out cache))
                {
                    cache = new ProxyCache<int, IPenaltyTableCollection>(code => PenaltyTableCollection.Load(UserSecurityService.CurrentUser, code, effectiveDate.Date));
                    _penaltyTables[effectiveDate.Date] = cache;
                }
                return cache;
            }
        }
    }
}
