// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Security;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>The per-thread caches of the components a bill run reads again and again.</summary>
    public class CacheManager
    {
        public CacheManager()
        {
            AccountProxyCache = new ProxyCache<IAccount>(key =>
            {
                var account = ServerApplication.NewComponent<IAccount>(UserSecurityService.CurrentUser);
                account.AccountKey = key;
                account.LoadByKey().Assert();
                return account;
            });
            AccountServiceProxyCache = new ProxyCache<IAccountService>(key =>
            {
                var service = ServerApplication.NewComponent<IAccountService>(UserSecurityService.CurrentUser);
                service.AccountServiceKey = key;
                ((IComponent)service).LoadByKey().Assert();
                return service;
            });
            BillProxyCache = new ProxyCache<IBill>(key =>
            {
                var bill = ServerApplication.NewComponent<IBill>(UserSecurityService.CurrentUser);
                bill.BillKey = key;
                bill.LoadByKey().Assert();
                return bill;
            });
            AvgAnnConsProxyCache = new ProxyCache<IAvgAnnualConsumptionSetup>(key =>
            {
                throw new ResultException(new Result(this, 1, ResultSeverity.Error, "No average annual consumption setup for account " + key));
            });
            RateTableDetailProxyCache = new ProxyCache<IRateTableDetail>(key =>
            {
                throw new ResultException(new Result(this, 1, ResultSeverity.Error, "No rate table detail " + key));
            });
        }

        public ProxyCache<IAccount> AccountProxyCache { get; private set; }
        public ProxyCache<IAccountService> AccountServiceProxyCache { get; private set; }
        public ProxyCache<IBill> BillProxyCache { get; private set; }
        public ProxyCache<IAvgAnnualConsumptionSetup> AvgAnnConsProxyCache { get; private set; }
        public ProxyCache<IRateTableDetail> RateTableDetailProxyCache { get; private set; }
    }
}
