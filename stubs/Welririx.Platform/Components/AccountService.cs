// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A service of an account (BILLING.ACCOUNTSERVICE) with its options (BILLING.SERVICEOPTIONS).
    /// The billable usage is what the bill run puts on it while rating.
    /// </summary>
    public class AccountService : Component, IAccountService
    {
        public AccountService(IAccessUser user) : base(user)
        {
        }

        public int AccountServiceKey { get; set; }
        public IAccount Account { get; set; }
        public CalculationContext CalculationContext { get; set; }
        public DataTable ConsumptionData { get; set; }
        public IServiceOptions ServiceOptions { get; private set; }
        public DateTime StopDateTime { get; private set; }
        public double TotalBillableUsage { get; set; }

        public IAccountServiceTWFieldCollection AccountTWFields
        {
            get { return new AccountServiceTWFieldCollection(UserInfo, AccountServiceKey); }
        }

        internal void Fill(DataRow row)
        {
            AccountServiceKey = Converter.CastToInt(row["ACCOUNTSERVICEKEY"]);
            StopDateTime = Converter.CastToDateTime(row["STOPDTTM"]);
            ServiceOptions = new Options(Converter.CastToInt(row["SERVICEOPTIONSKEY"]), Converter.StringToBoolean(row["FIXEDCHGINADVANCEFLAG"]),
                (TradeWasteRate)Converter.CastToInt(row["TRADEWASTERATE"]));
        }

        private class Options : IServiceOptions
        {
            public Options(int key, bool fixedChargeInAdvance, TradeWasteRate tradeWasteRate)
            {
                ServiceOptionsKey = key;
                IsFixedChargeInAdvance = fixedChargeInAdvance;
                TradeWasteRate = tradeWasteRate;
            }

            public int ServiceOptionsKey { get; private set; }
            public bool IsFixedChargeInAdvance { get; private set; }
            public TradeWasteRate TradeWasteRate { get; private set; }
        }
    }
}
