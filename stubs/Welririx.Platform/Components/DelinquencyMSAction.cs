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
    /// <summary>A milestone action setup row (one of the BILLING.DELINQUENCYMS... tables).</summary>
    public abstract class DelinquencyMSAction : Component, IDelinquencyMSAction
    {
        protected DelinquencyMSAction(IAccessUser user, DataRow row) : base(user)
        {
            Row = row;
            MilestoneKey = Converter.CastToInt(row["MILESTONEKEY"]);
            var performOn = Converter.CastToString(row["PERFORMON"]);
            PerformOn = (PerformDMSActionType)(performOn.Length == 0 ? 'E' : performOn[0]);
            DisplayOrder = Converter.CastToInt(row["DISPLAYORDER"]);
            ConditionFormula = new FormulaEventHandler(UserInfo, Converter.CastToInt(row["CONDITIONFORMULAKEY"]));
        }

        protected DataRow Row { get; private set; }
        public int MilestoneKey { get; private set; }
        public PerformDMSActionType PerformOn { get; private set; }
        public int DisplayOrder { get; private set; }
        public IEventHandler ConditionFormula { get; private set; }
    }
}
