// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>The penalty tables of a penalty code in effect on a date (BILLING.PENALTYTABLE), oldest first.</summary>
    public class PenaltyTableCollection : IPenaltyTableCollection
    {
        private readonly List<IPenaltyTable> _tables = new List<IPenaltyTable>();

        public int Count { get { return _tables.Count; } }

        public IPenaltyTable this[int index] { get { return _tables[index]; } }

        public static PenaltyTableCollection Load(IAccessUser user, int penaltyCodeKey, DateTime effectiveDate)
        {
            var collection = new PenaltyTableCollection();
            var provider = user.GetProvider();
            var tables = provider.Query("SELECT PENALTYTABLEKEY FROM BILLING.PENALTYTABLE WHERE PENALTYCODEKEY = @Code AND EFFDATE <= @OnDate ORDER BY EFFDATE, PENALTYTABLEKEY",
                new[] { new DBParameter("Code", penaltyCodeKey), new DBParameter("OnDate", effectiveDate) });
            foreach (DataRow table in tables.Rows)
            {
                int key = Converter.CastToInt(table["PENALTYTABLEKEY"]);
                var details = provider.Query("SELECT * FROM BILLING.PENALTYTABLEDETAIL WHERE PENALTYTABLEKEY = @Key ORDER BY PENALTYTABLEDETAILKEY", new[] { new DBParameter("Key", key) });
                collection._tables.Add(new PenaltyTable(key, details));
            }
            return collection;
        }
    }
}
