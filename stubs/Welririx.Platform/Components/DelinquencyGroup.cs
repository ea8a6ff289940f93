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
    /// <summary>A delinquency group (BILLING.DELINQUENCYGROUP).</summary>
    public class DelinquencyGroup : Component, IDelinquencyGroup
    {
        private int _setupKey = 1;
        private IDelinquencySetup _setup;

        public DelinquencyGroup(IAccessUser user) : base(user)
        {
            EntrySchemeFormula = new FormulaEventHandler(UserInfo, 1);
        }

        public int GroupKey { get; set; }
        public string Code { get; private set; }
        public IEventHandler EntrySchemeFormula { get; private set; }
        public decimal MinimumEntryAmount { get; private set; }

        public IDelinquencySetup DelinquencySetup
        {
            get
            {
                if (_setup == null)
                {
                    var setup = new DelinquencySetup(UserInfo) { DelinquencySetupKey = _setupKey };
                    setup.LoadByKey();
                    _setup = setup;
                }
                return _setup;
            }
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.DELINQUENCYGROUP WHERE GROUPKEY = @Key", P("Key", GroupKey));
            if (row == null)
                return Result.NoDataFound;
            Fill(row);
            return Result.Success;
        }

        internal void Fill(DataRow row)
        {
            GroupKey = Converter.CastToInt(row["GROUPKEY"]);
            Code = Converter.CastToString(row["CODE"]);
            _setupKey = Converter.CastToInt(row["DELINQUENCYSETUPKEY"]);
            _setup = null;
            EntrySchemeFormula = new FormulaEventHandler(UserInfo, Converter.CastToInt(row["ENTRYSCHEMEFORMULAKEY"]));
            MinimumEntryAmount = Converter.ConvertToDecimal(row["MINENTRYAMT"]);
        }
    }
}
