/*
 * Turns rows from the collections entry query into accounts entering collections, with one new
 * delinquency per row. For each account it runs a separate query for the line items on that
 * account's bills, and keeps only those of the run's line items that appear there. When the run
 * carries a DelinquencyHistory, the delinquency's keys, entry date and entry amount come from that
 * history. Otherwise the keys are set to 1, the entry date to now and the entry amount to the
 * current balance.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

#endregion

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public class EnterCollectionsBatch : AccountBatch
    {
        public ICollectionsRun CollectionsRun { get; private set; }

        public EnterCollectionsBatch(List<int> accountKeys, string initializationQuery, DBParameterCollection parameters, ICollectionsRun collectionsRun)
            : base(accountKeys, initializationQuery, parameters)
        {
            CollectionsRun = collectionsRun;
        }

        /// <summary>
        /// Rows are grouped by AccountKey. The entry query returns one row per account, so each
        /// account gets a single delinquency.
        /// </summary>
        public override List<Account> GetAccounts(DelinquencyContext context)
        {
            DataTable table = RunQuery(context.User);
            List<Account> accounts = new List<Account>();
            var accountRows = from x in table.Rows.Cast<DataRow>() group x by Converter.CastToInt(x["AccountKey"]);
            Account account;
            foreach (var accountRow in accountRows)
            {
                account = new Account(accountRow.Key) { AccessUser = context.User };
                // Each account takes the run's collections status and those of the run's line
                // items that are on its own bills before its delinquencies are added.
                account.CollectionsStatus = CollectionsRun.CollectionsStatus;
                account.CopyLineItemKeys(OwnLineItems(context.User, accountRow.Key));
                foreach (DataRow row in accountRow.ToList())
                {
                    account.AccountDelinquencys.Add(CreateAccountDelinquency(account, row));
                }
                accounts.Add(account);
            }
         
            return accounts;
        }
        /// <summary>
        /// Keeps the run's order. For example, run items [5, 9, 14] with the account's bills
        /// holding 9 and 14 give [9, 14]. An account with no bills gets an empty list.
        /// </summary>
        private IList<long> OwnLineItems(IAccessUser user, int accountKey)
        {
            DataSet own;
            var parameters = new DBParameterCollection { new DBParameter("@AccountKey", accountKey, DbType.Int32) };
            DataServices.ExecSQL(user.GetProvider(), "SELECT LINEITEM.LINEITEMKEY FROM BILLING.LINEITEM LINEITEM INNER JOIN BILLING.BILL BILL ON BILL.BILLKEY = LINEITEM.BILLKEY WHERE BILL.ACCOUNTKEY = @AccountKey", parameters, out own).Assert();
            var ownKeys = own.Tables[0].Rows.Cast<DataRow>().Select(row => Converter.CastToLong(row[0])).ToList();
            return CollectionsRun.LineItems.Where(ownKeys.Contains).ToList();
        }

        private AccountDelinquency CreateAccountDelinquency(Account account, DataRow dataRow)
        {
            decimal balance = Convert.ToDecimal(dataRow["CollectionsBalance"]);
            // A non-null history alone picks the history branch below. IsNSFReversal is read
            // separately, only for IsLackOfFund.
            bool isNSFReveral = CollectionsRun.DelinquencyHistory != null ? true : false;

            // The delinquency key and BillTypeKey are fixed at 1. EntryBalance and
            // DelinquentBalance both take the row's balance.
            AccountDelinquency accountDelinquency = new AccountDelinquency(1, account)
            {
                BillTypeKey = 1,
                DelinquentBalance = balance,
                RunType = SetRunType(),
                MilestoneKey = isNSFReveral == true ? CollectionsRun.DelinquencyHistory.Milestone.MilestoneKey : System.Convert.ToInt32(1),
                CollectionsKey = isNSFReveral == true ? CollectionsRun.DelinquencyHistory.Collections.CollectionsKey : System.Convert.ToInt32(1),
                AddressLienKey = isNSFReveral == true ? CollectionsRun.DelinquencyHistory.AddressLien.LienKey : System.Convert.ToInt32(1),
                ParcelLienKey = isNSFReveral == true ? CollectionsRun.DelinquencyHistory.ParcelLien.LienKey : System.Convert.ToInt32(1),
                EntryDateTime = isNSFReveral == true ? CollectionsRun.DelinquencyHistory.DelinquencyEntryDate : System.DateTime.Now,
                EntryAmount = isNSFReveral == true ? CollectionsRun.DelinquencyHistory.DelinquencyEntryAmount : balance,
                EntryBalance = balance,
                DelinquencyHistory = CollectionsRun.DelinquencyHistory,
                IsLackOfFund = CollectionsRun.IsNSFReversal
            };

            return accountDelinquency;
        }

        /// <summary>
        /// An explicit criteria run type wins. With None, IsCollectionsExecutesLienProcess true
        /// gives LienCollection and false gives General.
        /// </summary>
        private DelinquencyRunType SetRunType()
        {
            DelinquencyRunType runType = CollectionsRun.DelinquencyRunCriteria.RunType;
            if(runType == DelinquencyRunType.None)
            {
                runType = CollectionsRun.IsCollectionsExecutesLienProcess ? DelinquencyRunType.LienCollection : DelinquencyRunType.General;
            }
            return runType;
        }
    }    
}
