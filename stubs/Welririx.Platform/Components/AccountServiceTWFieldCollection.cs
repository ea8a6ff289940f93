// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// The trade-waste fields of an account service (BILLING.ACCOUNTTWFIELD), read when enumerated,
    /// in the order set (one of its columns), at most MaxRecords of them (0: all).
    /// </summary>
    public class AccountServiceTWFieldCollection : Component, IAccountServiceTWFieldCollection
    {
        private readonly int _accountServiceKey;
        private string _orderBy = "ACCOUNTTWFIELDKEY";

        public AccountServiceTWFieldCollection(IAccessUser user, int accountServiceKey) : base(user)
        {
            _accountServiceKey = accountServiceKey;
        }

        public int MaxRecords { get; set; }

        public void SetOrderBy(string column, OrderByDirection direction)
        {
            string name = column.ToUpperInvariant() == "EFFECTIVEDATE" ? "EFFDATE" : column.ToUpperInvariant();
            if (name != "EFFDATE" && name != "EXPDATE" && name != "ACCOUNTTWFIELDKEY")
                throw new ArgumentException("No trade-waste field column " + column);
            _orderBy = "A." + name + (direction == OrderByDirection.Descending ? " DESC" : "");
        }

        public IEnumerator<IAccountTWField> GetEnumerator()
        {
            string sql = "SELECT A.EFFDATE, A.EXPDATE, A.RESULTVALUE, F.FLATCHARGE, T.CODE, T.MINIMUMREADING FROM BILLING.ACCOUNTTWFIELD A " +
                         "INNER JOIN BILLING.TRADEWASTEFIELD F ON F.TRADEWASTEFIELDKEY = A.TRADEWASTEFIELDKEY " +
                         "INNER JOIN BILLING.TRADEWASTETYPE T ON T.TRADEWASTETYPEKEY = F.TRADEWASTETYPEKEY " +
                         "WHERE A.ACCOUNTSERVICEKEY = @Key ORDER BY " + _orderBy + (MaxRecords > 0 ? " LIMIT " + MaxRecords : "");
            foreach (DataRow row in Query(sql, P("Key", _accountServiceKey)).Rows)
                yield return new Field
                {
                    TradeWasteFieldKey = new TradeWasteField(Converter.CastToDouble(row["FLATCHARGE"]), Converter.CastToString(row["CODE"]), Converter.CastToDouble(row["MINIMUMREADING"])),
                    EffectiveDate = Converter.CastToDateTime(row["EFFDATE"]),
                    ExpireDate = Converter.CastToDateTime(row["EXPDATE"]),
                    ResultValue = Converter.CastToDouble(row["RESULTVALUE"])
                };
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class Field : IAccountTWField
        {
            public ITradeWasteField TradeWasteFieldKey { get; set; }
            public DateTime EffectiveDate { get; set; }
            public DateTime ExpireDate { get; set; }
            public double ResultValue { get; set; }
        }
    }
}
