// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Security;
using Welririx.Platform.Components;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// The components a process reads again and again (bill types, penalty tables, accounts,
    /// bills, ...), each loaded once with the current user.
    /// </summary>
    public class CacheManager
    {
        private readonly Dictionary<DateTime, ProxyCache<int, IPenaltyTableCollection>> _penaltyTables = new Dictionary<DateTime, ProxyCache<int, IPenaltyTableCollection>>();

        public CacheManager()
        {
            BillTypeProxyCache = new ProxyCache<int, IBillType>(key => BillType.Load(UserSecurityService.CurrentUser, key));
            AccountProxyCache = new ProxyCache<int, IAccount>(key =>
            {
                var account = ServerApplication.NewComponent<IAccount>(UserSecurityService.CurrentUser);
                account.AccountKey = key;
                account.LoadByKey().Assert();
                return account;
            });
            AccountServiceProxyCache = new ProxyCache<int, IAccountService>(key =>
            {
                var service = ServerApplication.NewComponent<IAccountService>(UserSecurityService.CurrentUser);
                service.AccountServiceKey = key;
                ((IComponent)service).LoadByKey().Assert();
                return service;
            });
            BillProxyCache = new ProxyCache<int, IBill>(key =>
            {
                var bill = ServerApplication.NewComponent<IBill>(UserSecurityService.CurrentUser);
                bill.BillKey = key;
                bill.LoadByKey().Assert();
                return bill;
            });
            AvgAnnConsProxyCache = new ProxyCache<int, IAvgAnnualConsumptionSetup>(key =>
            {
                throw new ResultException(new Result(this, 1, ResultSeverity.Error, "No average annual consumption setup for account " + key));
            });
            RateTableDetailProxyCache = new ProxyCache<int, IRateTableDetail>(key => RateTableDetail.Load(UserSecurityService.CurrentUser, key));
        }

        public ProxyCache<int, IBillType> BillTypeProxyCache { get; private set; }
        public ProxyCache<int, IAccount> AccountProxyCache { get; private set; }
        public ProxyCache<int, IAccountService> AccountServiceProxyCache { get; private set; }
        public ProxyCache<int, IBill> BillProxyCache { get; private set; }
        public ProxyCache<int, IAvgAnnualConsumptionSetup> AvgAnnConsProxyCache { get; private set; }
        public ProxyCache<int, IRateTableDetail> RateTableDetailProxyCache { get; private set; }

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
