// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// The trade wastes of an account (BILLING.ACCOUNTTRADEWASTE), each with its wastes
    /// (BILLING.ACCOUNTWASTE), their fields (BILLING.TRADEWASTEFIELD) and waste types
    /// (BILLING.TRADEWASTETYPE).
    /// </summary>
    public class AccountTradeWasteCollection : Component, IAccountTradeWasteCollection
    {
        private readonly List<IAccountTradeWaste> _tradeWastes = new List<IAccountTradeWaste>();

        public AccountTradeWasteCollection(IAccessUser user, int accountKey) : base(user)
        {
            var wastes = Query(
                "SELECT W.ACCOUNTTRADEWASTEKEY, W.NET, F.FLATCHARGE, T.CODE, T.MINIMUMREADING FROM BILLING.ACCOUNTWASTE W " +
                "INNER JOIN BILLING.ACCOUNTTRADEWASTE A ON A.ACCOUNTTRADEWASTEKEY = W.ACCOUNTTRADEWASTEKEY " +
                "INNER JOIN BILLING.TRADEWASTEFIELD F ON F.TRADEWASTEFIELDKEY = W.TRADEWASTEFIELDKEY " +
                "INNER JOIN BILLING.TRADEWASTETYPE T ON T.TRADEWASTETYPEKEY = F.TRADEWASTETYPEKEY WHERE A.ACCOUNTKEY = @Key",
                P("Key", accountKey)).Rows.Cast<DataRow>().ToList();
            foreach (DataRow row in Query(
                "SELECT A.ACCOUNTTRADEWASTEKEY, A.ACCOUNTSERVICEKEY, A.OUTDTTM, A.BILLEDFLAG FROM BILLING.ACCOUNTTRADEWASTE A " +
                "WHERE A.ACCOUNTKEY = @Key ORDER BY A.ACCOUNTTRADEWASTEKEY", P("Key", accountKey)).Rows)
            {
                var services = new AccountServiceCollection(user);
                services.LoadByKey(Converter.CastToInt(row["ACCOUNTSERVICEKEY"]));
                int key = Converter.CastToInt(row["ACCOUNTTRADEWASTEKEY"]);
                _tradeWastes.Add(new AccountTradeWaste
                {
                    AccountTradeWasteKey = key,
                    AccountService = services.FirstOrDefault() ?? new AccountService(user),
                    OutDateTime = Converter.CastToDateTime(row["OUTDTTM"]),
                    IsBilled = Converter.StringToBoolean(row["BILLEDFLAG"]),
                    AccountWastes = wastes.Where(w => Converter.CastToInt(w["ACCOUNTTRADEWASTEKEY"]) == key)
                        .Select(w => (IAccountWaste)new AccountWaste
                        {
                            Net = Converter.CastToDouble(w["NET"]),
                            TradeWasteField = new TradeWasteField(Converter.CastToDouble(w["FLATCHARGE"]), Converter.CastToString(w["CODE"]), Converter.CastToDouble(w["MINIMUMREADING"]))
                        }).ToList()
                });
            }
        }

        public IEnumerator<IAccountTradeWaste> GetEnumerator()
        {
            return _tradeWastes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class AccountTradeWaste : IAccountTradeWaste
        {
            public int AccountTradeWasteKey { get; set; }
            public IAccountService AccountService { get; set; }
            public IEnumerable<IAccountWaste> AccountWastes { get; set; }
            public bool IsBilled { get; set; }
            public DateTime OutDateTime { get; set; }
        }

        private class AccountWaste : IAccountWaste
        {
            public double Net { get; set; }
            public ITradeWasteField TradeWasteField { get; set; }
        }
    }
}
