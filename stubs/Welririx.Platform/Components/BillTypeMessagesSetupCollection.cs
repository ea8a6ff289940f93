// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The bill message setups (BILLING.BILLTYPEMESSAGESSETUP) of a bill type or of an account.</summary>
    public class BillTypeMessagesSetupCollection : Component, IBillTypeMessagesSetupCollection
    {
        private readonly List<BillTypeMessagesSetup> _setups = new List<BillTypeMessagesSetup>();

        public BillTypeMessagesSetupCollection(IAccessUser user) : base(user)
        {
        }

        /// <summary>The bill type's messages in force at some time of the period.</summary>
        public Result LoadBillTypeMessagesSetupCollection(int billTypeKey, DateTime fromDate, DateTime toDate)
        {
            return Fill(Query("SELECT * FROM BILLING.BILLTYPEMESSAGESSETUP WHERE BILLTYPEKEY = @Key AND EFFDATE <= @ToDate AND (EXPDATE IS NULL OR EXPDATE >= @FromDate)",
                P("Key", billTypeKey), P("FromDate", fromDate), P("ToDate", toDate)));
        }

        /// <summary>The account's messages (activeOnly: those not expired).</summary>
        public Result GetAccountMessages(int accountKey, bool activeOnly)
        {
            return Fill(Query("SELECT * FROM BILLING.BILLTYPEMESSAGESSETUP WHERE ACCOUNTKEY = @Key" + (activeOnly ? " AND (EXPDATE IS NULL OR EXPDATE > SYSDATE)" : ""),
                P("Key", accountKey)));
        }

        /// <summary>Stores the setups' expire dates.</summary>
        public Result Update()
        {
            foreach (var setup in _setups)
                Execute("UPDATE BILLING.BILLTYPEMESSAGESSETUP SET EXPDATE = @ExpireDate WHERE BILLTYPEMESSAGESSETUPKEY = @Key",
                    P("ExpireDate", setup.ExpireDate), P("Key", setup.BillTypeMessagesSetupKey));
            return Result.Success;
        }

        public IEnumerator<IBillTypeMessagesSetup> GetEnumerator()
        {
            return _setups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private Result Fill(DataTable rows)
        {
            _setups.Clear();
            foreach (DataRow row in rows.Rows)
                _setups.Add(new BillTypeMessagesSetup(UserInfo, row));
            return Result.Success;
        }
    }
}
