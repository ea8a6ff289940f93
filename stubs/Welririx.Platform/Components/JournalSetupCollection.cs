// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    public class JournalSetupCollection : Component, IJournalSetupCollection
    {
        private readonly List<IJournalSetup> _setups = new List<IJournalSetup>();

        public JournalSetupCollection(IAccessUser user) : base(user)
        {
        }

        public int MaxRecords { get; set; }
        public int Count { get { return _setups.Count; } }
        public object this[int index] { get { return _setups[index]; } }

        /// <summary>Reads the setups in key order; NoDataFound when there are none.</summary>
        public Result Load()
        {
            _setups.Clear();
            var rows = Query("SELECT * FROM BILLING.JOURNALSETUP ORDER BY JOURNALSETUPKEY" + (MaxRecords > 0 ? " LIMIT " + MaxRecords : ""));
            foreach (DataRow row in rows.Rows)
                _setups.Add(new JournalSetup((TransactionDesignator)Converter.CastToInt(row["TRANSACTIONDESIGNATOR"]), (TransactionType)Converter.CastToInt(row["TRANSACTIONTYPE"]),
                    new FormulaEventHandler(UserInfo) { HandlerKey = Converter.CastToInt(row["CREDITFORMULAKEY"]) },
                    new FormulaEventHandler(UserInfo) { HandlerKey = Converter.CastToInt(row["DEBITFORMULAKEY"]) }));
            return _setups.Count == 0 ? Result.NoDataFound : Result.Success;
        }
    }
}
