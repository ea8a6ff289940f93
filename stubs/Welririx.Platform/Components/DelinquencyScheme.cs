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
    /// <summary>A delinquency scheme (BILLING.DELINQUENCYSCHEME).</summary>
    public class DelinquencyScheme : Component, IDelinquencyScheme
    {
        private int _groupKey = 1;
        private IDelinquencyGroup _group;

        public DelinquencyScheme(IAccessUser user) : base(user)
        {
            EntryMilestoneFormula = new FormulaEventHandler(UserInfo, 1);
            CollectionsAgency = new IdentityReference();
        }

        public int SchemeKey { get; set; }
        public string Code { get; private set; }
        public IEventHandler EntryMilestoneFormula { get; private set; }
        public IdentityReference CollectionsAgency { get; private set; }

        public IDelinquencyGroup Group
        {
            get
            {
                if (_group == null)
                {
                    var group = new DelinquencyGroup(UserInfo) { GroupKey = _groupKey };
                    group.LoadByKey();
                    _group = group;
                }
                return _group;
            }
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.DELINQUENCYSCHEME WHERE SCHEMEKEY = @Key", P("Key", SchemeKey));
            if (row == null)
                return Result.NoDataFound;
            Fill(row);
            return Result.Success;
        }

        internal void Fill(DataRow row)
        {
            SchemeKey = Converter.CastToInt(row["SCHEMEKEY"]);
            Code = Converter.CastToString(row["CODE"]);
            _groupKey = Converter.CastToInt(row["GROUPKEY"]);
            _group = null;
            EntryMilestoneFormula = new FormulaEventHandler(UserInfo, Converter.CastToInt(row["ENTRYMILESTONEFORMULAKEY"]));
            CollectionsAgency.IdentityKey = Math.Max(1, Converter.CastToInt(row["COLLECTIONSAGENCYKEY"]));
        }
    }
}
