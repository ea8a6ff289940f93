/*
 * Turns the rows of a batch query into Account objects for entering delinquency, with one
 * AccountDelinquency per row. Rows are grouped by account key. Each delinquency takes its
 * milestone, entry date and entry amount from the run's DelinquencyHistory when there is one.
 * Otherwise it uses milestone key 1, the current time and the row's delinquent balance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public class EnterDelinquencyBatch : AccountBatch
    {
        #region Public Constructors

        public EnterDelinquencyBatch(List<int> accountKeys, string initializationQuery, DBParameterCollection parameters,
            IDelinquencyRun delinquencyRun)
            : base(accountKeys, initializationQuery, parameters)
        {
            DelinquencyRun = delinquencyRun;
        }
        #endregion

        #region Public Properties

        public IDelinquencyRun DelinquencyRun { get; private set; }

        #endregion

        #region AccountBatch
        public override List<Common.Account> GetAccounts(DelinquencyContext context)
        {
            var dataTable = this.RunQuery(context.User);

                // Each Account; may have multi AccountDelinquencies
            var accountDelinquencyMappingList = new List<Common.Account>();
            // An account with several rows, such as one per bill type, becomes a single Account.
            // Groups come out in the order each key first appears.
            var groupedByAccount = dataTable.Rows.Cast<DataRow>().GroupBy(x => Converter.CastToInt(x["AccountKey"]));
            foreach (var dataRowGroup in groupedByAccount)
            {
                var account = new Common.Account(dataRowGroup.Key) { AccessUser = context.User };
                foreach (var dataRow in dataRowGroup.ToList())
                {
                    account.AccountDelinquencys.Add(CreateAccountDelinquency(account, dataRow));
                }
                accountDelinquencyMappingList.Add(account);
            }

            return accountDelinquencyMappingList;
        }

        /// <summary>
        /// EntryBalance is always the row's current balance, even when the history supplies the
        /// entry amount. For example, a balance of 250 with no history gives EntryAmount 250,
        /// EntryBalance 250 and milestone 1. Every delinquency shares the run's single
        /// DelinquencyHistory object, and IsLackOfFund copies the run's IsNSFReversal.
        /// </summary>
        private Common.AccountDelinquency CreateAccountDelinquency(Common.Account account, DataRow dataRow)
        {
            var delinquentBalance = Convert.ToDecimal(dataRow["DelinquentBalance"]);
            var hasDelinquencyHistory = (DelinquencyRun.DelinquencyHistory != null);
            return new Common.AccountDelinquency((int)DelinquencyType.Bill, account)
            {
                BillTypeKey = Converter.CastToInt(dataRow["BillTypeKey"]),
                DelinquentBalance = delinquentBalance,
                RunType = SetRunType(),
                DelinquencyHistory = DelinquencyRun.DelinquencyHistory,
                MilestoneKey = hasDelinquencyHistory ? DelinquencyRun.DelinquencyHistory.Milestone.MilestoneKey : 1,
                IsLackOfFund = DelinquencyRun.IsNSFReversal,
                EntryDateTime = hasDelinquencyHistory ? DelinquencyRun.DelinquencyHistory.DelinquencyEntryDate : DateTime.Now,
                EntryAmount = hasDelinquencyHistory ? DelinquencyRun.DelinquencyHistory.DelinquencyEntryAmount : delinquentBalance,
                EntryBalance = delinquentBalance
            };
        }

        /// <summary>
        /// Internal runs and runs with no run type are recorded as CheckState, and every other run
        /// type is passed through as it is.
        /// </summary>
        private DelinquencyRunType SetRunType()
        {
            return DelinquencyRun.DelinquencyRunCriteria.RunType != DelinquencyRunType.Internal && DelinquencyRun.DelinquencyRunCriteria.RunType != DelinquencyRunType.None
                ? DelinquencyRun.DelinquencyRunCriteria.RunType
                : DelinquencyRunType.CheckState;
        }
        #endregion
    }
}
