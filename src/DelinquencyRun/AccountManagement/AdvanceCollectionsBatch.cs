/*
 * Builds the accounts, and their delinquency records, that a collections advance step works on.
 * The two constructors set up two different sources. The run-only constructor takes the single
 * delinquency preloaded in the run's criteria. The other constructor stores account keys, a query
 * and parameters for the base class to run. GetAccounts follows whichever source was set, and each
 * delinquency it creates takes its run type from SetRunType.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Core;
using Welririx.Core.Data;

#endregion

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public class AdvanceCollectionsBatch : AccountBatch
    {
        /// <summary>
        /// Only the run-only constructor assigns this. A non-null value is what sends GetAccounts
        /// down the preloaded path.
        /// </summary>
        public IAccountDelinquency PreloadedDelinquency { get; private set; }

        public ICollectionsRun CollectionsRun { get; private set; }

        /// <summary>
        /// The base gets an empty key list, an empty query and null parameters. This instance's
        /// account therefore comes from the delinquency held in the run criteria, not from a query.
        /// </summary>
        public AdvanceCollectionsBatch(ICollectionsRun collectionsRun)
            : base(new List<int>(), string.Empty, null)
        {
            PreloadedDelinquency = collectionsRun.DelinquencyRunCriteria.AccountDelinquency;
            CollectionsRun = collectionsRun;
        }

        /// <summary>
        /// PreloadedDelinquency stays null here, so GetAccounts always goes to CreateAccounts and
        /// the base-class query built from these keys and parameters.
        /// </summary>
        public AdvanceCollectionsBatch(List<int> accountKeys, string initializationQuery, DBParameterCollection parameters, ICollectionsRun collectionsRun)
            : base(accountKeys, initializationQuery, parameters)
        {
            CollectionsRun = collectionsRun;
        }

        public override List<Account> GetAccounts(DelinquencyContext context)
        {
            if (PreloadedDelinquency != null)
            {
                return CreatePreLoadedAccounts(context);
            }

            return CreateAccounts(context);
        }

        /// <summary>
        /// Returns a list of exactly one account, keyed by the preloaded delinquency's account key.
        /// The delinquency is wrapped in a new AccountDelinquency bound to that new account, and it
        /// gets the run type from SetRunType.
        /// </summary>
        protected List<Account> CreatePreLoadedAccounts(DelinquencyContext context)
        {
            Account account = new Account(PreloadedDelinquency.Account.AccountKey) {AccessUser = context.User};

            account.AccountDelinquencys.Add(new AccountDelinquency(PreloadedDelinquency, account){RunType = SetRunType()});
            return new List<Account>{account};
        }

        /// <summary>
        /// Groups the query rows by AccountKey. For example, three rows for account 40 become one
        /// Account holding three delinquencies. An empty table gives an empty list.
        /// </summary>
        protected List<Account> CreateAccounts(DelinquencyContext context)
        {
            DataTable table = RunQuery(context.User);
            List<Account> accounts = new List<Account>();
            var accountRows = from x in table.Rows.Cast<DataRow>() group x  by Converter.CastToInt(x["AccountKey"]);
            Account account;
            foreach (var accountRow in accountRows)
            {
                account = new Account(accountRow.Key) { AccessUser = context.User };
                foreach (DataRow row in accountRow.ToList())
                {
                    account.AccountDelinquencys.Add(CreateAccountDelinquency(account, row));
                }
                accounts.Add(account);
            }
         
            return accounts;
        }

        /// <summary>
        /// Maps one row, read by column name, to a delinquency. The (decimal) casts unbox directly,
        /// so they throw if a column holds DBNull or any type other than decimal. The history and
        /// the lack-of-fund flag come from the run rather than the row, so every delinquency in the
        /// batch shares them.
        /// </summary>
        private AccountDelinquency CreateAccountDelinquency(Account account, DataRow dataRow)
        {
            AccountDelinquency accountDelinquency = new AccountDelinquency(Converter.CastToInt(dataRow["AccountDelinquencyKey"]), account)
            {
                DelinquentBalance = (decimal)dataRow["CollectionsBalance"],
                CollectionsKey = Converter.CastToInt(dataRow["CollectionsKey"]),             
                AddressLienKey = Converter.CastToInt(dataRow["AddressLienKey"]),               
                ParcelLienKey = Converter.CastToInt(dataRow["ParcelLienKey"]),                
                MilestoneEntryDateTime = Convert.ToDateTime(dataRow["MilestoneEntryDate"]),               
                EntryDateTime = Convert.ToDateTime(dataRow["DelinquencyEntryDate"]),              
                EntryAmount = (decimal)dataRow["DelinquencyEntryAmount"],               
                ExtensionDays = Converter.CastToInt(dataRow["Extension"]),             
                MilestoneKey = Converter.CastToInt(dataRow["MilestoneKey"]),              
                MilestoneDueDate = Convert.ToDateTime(dataRow["MilestoneDueDate"]),              
                Level = Converter.CastToString(dataRow["DelinquencyLevel"]),
                DelinquencyHistory = CollectionsRun.DelinquencyHistory,
                IsInHold = Converter.StringToBoolean(dataRow["HoldFlag"].ToString()),
                RunType = SetRunType(),
                IsLackOfFund = CollectionsRun.IsNSFReversal
            };

            return accountDelinquency;
        }

        /// <summary>
        /// If the criteria RunType is None the result is Advance. Any other value is returned
        /// unchanged.
        /// </summary>
        private DelinquencyRunType SetRunType()
        {
            if (CollectionsRun.DelinquencyRunCriteria.RunType != DelinquencyRunType.None)
            {
                return CollectionsRun.DelinquencyRunCriteria.RunType;
            }

            return DelinquencyRunType.Advance;
        }
    }
}
