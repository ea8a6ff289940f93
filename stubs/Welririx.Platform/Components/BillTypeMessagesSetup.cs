// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Platform.Components
{
    /// <summary>A bill message setup: the message goes on a bill when its condition formula holds for the account (no formula: always).</summary>
    public class BillTypeMessagesSetup : IBillTypeMessagesSetup
    {
        private readonly FormulaEventHandler _condition;

        public BillTypeMessagesSetup(IAccessUser user, DataRow row)
        {
            BillTypeMessagesSetupKey = Converter.CastToInt(row["BILLTYPEMESSAGESSETUPKEY"]);
            ExpireDate = row["EXPDATE"] == DBNull.Value ? NullDefault.DateTimeDefault : Convert.ToDateTime(row["EXPDATE"]);
            _condition = new FormulaEventHandler(user, Converter.CastToInt(row["CONDITIONFORMULAKEY"]));
        }

        public int BillTypeMessagesSetupKey { get; private set; }

        public DateTime ExpireDate { get; set; }

        public bool EvaluateBillTypeMessageFormula(IAccount account)
        {
            if (_condition.HandlerKey <= 1)
                return true;
            object value = null;
            ServerApplication.InvokeSpecificEvent(_condition, _condition.UserInfo, ref value, new object[] { account }).Assert();
            return Converter.StringToBoolean(value);
        }
    }
}
