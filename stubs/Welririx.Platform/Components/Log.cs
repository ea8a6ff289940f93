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
    /// <summary>An account log entry (BILLING.LOG).</summary>
    public class Log : Component, ILog
    {
        public Log(IAccessUser user) : base(user)
        {
            EnteredBy = new Employee();
            Account = new Account(user);
            Type = new CodeReference();
        }

        public Employee EnteredBy { get; private set; }
        public IAccount Account { get; private set; }
        public CodeReference Type { get; private set; }
        public DateTime LogFromDate { get; set; }

        public Result Add()
        {
            Execute("INSERT INTO BILLING.LOG (ACCOUNTKEY, LOGTYPE, LOGFROMDATE, ENTEREDBY) VALUES (@Account, @Type, @From, @EnteredBy)",
                P("Account", Account.AccountKey), P("Type", Type.Code), P("From", LogFromDate), P("EnteredBy", EnteredBy.EmployeeID));
            return Result.Success;
        }
    }
}
