/*
 * Indexes account services by a composite string of the account service key and the line item
 * setup key, so one account service can hold several line items.
 */
using System;
using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    public class AccountServiceList : Dictionary<string, AccountService>
    {
        public string GetUniqueKey(int accountServiceKey, int lineItemSetupKey)
        {
            // For example, 12 and 7 give "12_7".
            return String.Format("{0}_{1}", accountServiceKey, lineItemSetupKey);
        }

        public AccountService GetByUniqueKey(int accountServiceKey, int lineItemSetupKey)
        {
            // The dictionary indexer throws when the key is absent; check ContainsKey first.
            return this[GetUniqueKey(accountServiceKey, lineItemSetupKey)];
        }

        public bool ContainsKey(int accountServiceKey, int lineItemSetupKey)
        {
            return base.ContainsKey(GetUniqueKey(accountServiceKey, lineItemSetupKey));
        }
    }
}
