// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A delinquency setup (BILLING.DELINQUENCYSETUP) and its bill types (BILLING.DELINQUENCYSETUPBILLTYPE).</summary>
    public class DelinquencySetup : Component, IDelinquencySetup
    {
        private List<IDelinquencySetupBillType> _billTypes;

        public DelinquencySetup(IAccessUser user) : base(user)
        {
            EntryGroupFormula = new FormulaEventHandler(UserInfo, 1);
        }

        public int DelinquencySetupKey { get; set; }
        public string DelinquencySetupName { get; private set; }
        public IEventHandler EntryGroupFormula { get; private set; }

        public IEnumerable<IDelinquencySetupBillType> DelinquencySetupBillTypes
        {
            get
            {
                if (_billTypes == null)
                    _billTypes = Query("SELECT BILLTYPEKEY FROM BILLING.DELINQUENCYSETUPBILLTYPE WHERE DELINQUENCYSETUPKEY = @Key ORDER BY BILLTYPEKEY", P("Key", DelinquencySetupKey))
                        .Rows.Cast<DataRow>().Select(r => (IDelinquencySetupBillType)new DelinquencySetupBillType(new BillType(UserInfo) { BillTypeKey = Converter.CastToInt(r["BILLTYPEKEY"]) })).ToList();
                return _billTypes;
            }
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.DELINQUENCYSETUP WHERE DELINQUENCYSETUPKEY = @Key", P("Key", DelinquencySetupKey));
            if (row == null)
                return Result.NoDataFound;
            Fill(row);
            return Result.Success;
        }

        internal void Fill(DataRow row)
        {
            DelinquencySetupKey = Converter.CastToInt(row["DELINQUENCYSETUPKEY"]);
            DelinquencySetupName = Converter.CastToString(row["SETUPNAME"]);
            EntryGroupFormula = new FormulaEventHandler(UserInfo, Converter.CastToInt(row["ENTRYGROUPFORMULAKEY"]));
        }
    }
}
