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
    /// <summary>An account alert (BILLING.ACCOUNTALERT), linked to the milestone that raised it.</summary>
    public class AccountAlert : Component, IAccountAlert
    {
        public AccountAlert(IAccessUser user) : base(user)
        {
            InitiatedBy = new Employee();
            Reason = new CodeReference();
            Account = new Account(user);
            DelinquencyMSAlert = new MilestoneReference();
        }

        public AlertDefinition AlertDefinition { get; set; }
        public Employee InitiatedBy { get; private set; }
        public AlertType AccountAlertType { get; set; }
        public DateTime EffectiveDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public CodeReference Reason { get; private set; }
        public IAccount Account { get; private set; }
        public MilestoneReference DelinquencyMSAlert { get; private set; }

        public Result Add()
        {
            Execute("INSERT INTO BILLING.ACCOUNTALERT (ACCOUNTKEY, ALERTDEFNKEY, DELINQUENCYMSALERTKEY, ALERTTYPE, EFFDATE, EXPDATE, REASON, INITIATEDBY, ADDBY, ADDDTTM) " +
                    "VALUES (@Account, @Definition, @Milestone, @Type, @Effective, @Expire, @Reason, @InitiatedBy, @AddBy, @AddDateTime)",
                P("Account", Account.AccountKey), P("Definition", AlertDefinition == null ? 1 : AlertDefinition.AlertKey), P("Milestone", DelinquencyMSAlert.MilestoneKey),
                P("Type", ((char)AccountAlertType).ToString()), P("Effective", EffectiveDate), P("Expire", ExpireDate), P("Reason", Reason.Code),
                P("InitiatedBy", InitiatedBy.EmployeeID), P("AddBy", UserInfo.UserName), P("AddDateTime", DateTime.Now));
            return Result.Success;
        }
    }
}
