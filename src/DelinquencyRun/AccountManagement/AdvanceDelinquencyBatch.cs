/*
 * Builds the accounts, and their delinquency records, that a delinquency advance step works on.
 * The run-only constructor relies on the delinquency preloaded in the run criteria. The other
 * constructor leaves the rows to a query that the base class runs. GetAccounts picks the path by
 * whether a preloaded delinquency exists. Unlike the collections variant, each row also carries a
 * bill type, a delinquent balance and an entry balance. The fallback run type depends on the run's
 * IsAutoDecAndResolve flag.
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
    public class AdvanceDelinquencyBatch : AccountBatch
    {
        /// <summary>
        /// Non-null only when the run-only constructor was used. That is what GetAccounts checks.
        /// </summary>
        public IAccountDelinquency PreloadedDelinquency { get; private set; }

        public IDelinquencyRun DelinquencyRun { get; private set; }
        
        /// <summary>
        /// The base receives no keys, no query and null parameters. The single delinquency comes
        /// from the run criteria instead.
        /// </summary>
        public AdvanceDelinquencyBatch(IDelinquencyRun delinquencyRun)
            : base(new List<int>(), string.Empty, null)
        {
            PreloadedDelinquency = delinquencyRun.DelinquencyRunCriteria.AccountDelinquency;
            this.DelinquencyRun = delinquencyRun;
        }

        /// <summary>
        /// Leaves PreloadedDelinquency null, so every GetAccounts call on this instance runs the
        /// base query.
        /// </summary>
        public AdvanceDelinquencyBatch(List<int> accountKeys, string initializationQuery, DBParameterCollection parameters, IDelinquencyRun delinquencyRun)
            : base(accountKeys, initializationQuery, parameters)
        {
            this.DelinquencyRun = delinquencyRun;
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
        /// Produces one account carrying the preloaded delinquency, rebound to the new Account
        /// object and given the run type from SetRunType.
        /// </summary>
        protected List<Account> CreatePreLoadedAccounts(DelinquencyContext context)
        {
            Account account = new Account(PreloadedDelinquency.Account.AccountKey) { AccessUser = context.User };

            account.AccountDelinquencys.Add(new AccountDelinquency(PreloadedDelinquency, account) { RunType = SetRunType() });
            return new List<Account> { account };
        }


        /// <summary>
        /// One Account per distinct AccountKey in the result, holding one delinquency per row for
        /// that key. An empty result gives an empty list.
        /// </summary>
        protected List<Account> CreateAccounts(DelinquencyContext context)
        {
            DataTable table = RunQuery(context.User);
            List<Account> accounts = new List<Account>();
            var accountRows = from x in table.Rows.Cast<DataRow>() group x by Converter.CastToInt(x["AccountKey"]);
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
        /// Column names must match the batch query's projection. The direct (decimal) casts throw
        /// on DBNull or on a non-decimal column type. DelinquencyHistory and IsLackOfFund are taken
        /// from the run, so they are identical across the batch.
        /// </summary>
        private AccountDelinquency CreateAccountDelinquency(Account account, DataRow dataRow)
        {
            AccountDelinquency accountDelinquency = new AccountDelinquency(Converter.CastToInt(dataRow["AccountDelinquencyKey"]), account)
            {
                BillTypeKey = Converter.CastToInt(dataRow["BillTypeKey"]),
                DelinquentBalance = (decimal)dataRow["DelinquentBalance"],
                IsInHold = Converter.StringToBoolean(dataRow["HoldFlag"].ToString()),
                MilestoneEntryDateTime = Convert.ToDateTime(dataRow["MilestoneEntryDate"]),
                EntryDateTime = Convert.ToDateTime(dataRow["DelinquencyEntryDate"]),
                EntryAmount = (decimal)dataRow["DelinquencyEntryAmount"],
                EntryBalance = (decimal)dataRow["EntryBalance"],
                ExtensionDays = Converter.CastToInt(dataRow["Extension"]),
                MilestoneKey = Converter.CastToInt(dataRow["MilestoneKey"]),
                MilestoneDueDate = Convert.ToDateTime(dataRow["MilestoneDueDate"]),
                Level = Converter.CastToString(dataRow["DelinquencyLevel"]),
                DelinquencyHistory = this.DelinquencyRun.DelinquencyHistory,
                IsLackOfFund = this.DelinquencyRun.IsNSFReversal,
                RunType = SetRunType()
            };

            return accountDelinquency;
        }

        /// <summary>
        /// An explicit criteria run type wins. With None, IsAutoDecAndResolve true gives Dec and
        /// false gives Advance.
        /// </summary>
        private DelinquencyRunType SetRunType()
        {
            DelinquencyRunType runType = this.DelinquencyRun.DelinquencyRunCriteria.RunType;
            if (runType == DelinquencyRunType.None)
            {
                runType = this.DelinquencyRun.IsAutoDecAndResolve ? DelinquencyRunType.Dec : DelinquencyRunType.Advance;
            }

            return runType;
        }
    }
}
