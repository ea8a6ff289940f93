// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>The bill message setups of a bill type or account.</summary>
    public interface IBillTypeMessagesSetupCollection : IEnumerable<IBillTypeMessagesSetup>
    {
        Result LoadBillTypeMessagesSetupCollection(int billTypeKey, DateTime fromDate, DateTime toDate);
        Result GetAccountMessages(int accountKey, bool activeOnly);
        Result Update();
    }
}
