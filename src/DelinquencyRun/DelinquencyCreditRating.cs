/*
 * Records credit rating points against each responsible identity of a delinquent account.
 * PerformInvoke first builds a history comment, then looks up the identity keys with a
 * parameterized SQL query and loads the points code setup if it is not loaded yet. It then adds
 * one credit history per key and stops at the first failed insert. The work is timed under the
 * "CreditRating" key of the run's time logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Resources;
using Welririx.Core.Data;
using Welririx.Core.AccessControl;
using System.Data;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// Generates required credit rating assessment 
    /// </summary>
    public class DelinquencyCreditRating : DelinquencyActionBase
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSCreditRate SetupComponent { get; private set; }

        public DelinquencyCreditRating(Milestone milestone, IDelinquencyMSCreditRate setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Executes the credit rating process
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("CreditRating");

            // The placeholders match the three arguments passed below: {0} the account number, {1}
            // the history source name, {2} the milestone code. The resource load receives this
            // text by ref and may replace it.
            string comment = "Account [{0}] was assessed points from the {1} process from milestone [{2}].";
            // A bill type key above 1 counts as sewer and any other key as water. Example: key 2
            // gives DelinquencySewerBillingRun, and key 1 gives DelinquencyWaterBillingRun.
            CreditHistorySource historySource = accountDelinquency.BillTypeKey > 1 ? CreditHistorySource.DelinquencySewerBillingRun : CreditHistorySource.DelinquencyWaterBillingRun;
            result += ServerApplication.Strings.LoadStringFromResourceFile(ref comment, "DelinquencyCreditHistoryComments", "Welririx.Resources", 
                                                                            accountDelinquency.Account.AccountProxy.Number, historySource.ToString(), this.Milestone.MilestoneProxy.Code);
            // If the comment cannot be loaded, no points are assessed and the failed result is
            // returned.
            if (result.IsSuccess)
            {
                IEnumerable<int> responsibleKeys = GetResponsibleIdentities(SetupComponent.UserInfo.GetProvider(), accountDelinquency.Account.AccountKey);

                if (!SetupComponent.CreditRatingPointsCode.IsLoaded)
                {
                    result += SetupComponent.CreditRatingPointsCode.Load();
                }

                // Every key gets its own credit history with the same points, code, source and
                // comment, dated at the current time. After each Add the combined result is
                // checked.
                foreach (int identityKey in responsibleKeys)
                {
                    ICreditHistory creditHistory = ServerApplication.NewComponent<ICreditHistory>();
                    creditHistory.AutoLoad = false;
                    creditHistory.Identity.IdentityKey = identityKey;
                    creditHistory.CreditRatingPointsCode.Code = SetupComponent.CreditRatingPointsCode.Code;
                    creditHistory.Points = SetupComponent.CreditRatingPointsCode.Points;
                    creditHistory.CreditHistorySource = historySource;
                    creditHistory.AppliedDate = DateTime.Now;
                    creditHistory.Comments = comment;
                    result += creditHistory.Add();
                    if (!result.IsSuccess)
                        break;
                }
            }

            DelinquencyContext.TimeLogger.StopLog("CreditRating");
            return result;
        }


        /// <summary>
        /// Returns a list of the responsible party keys
        /// </summary>
        /// <returns></returns>
        private IEnumerable<int> GetResponsibleIdentities(CDBProvider provider, int accountKey)
        {
            DataSet ds = null;
            string sql = ResponsiblePartyKeysQuery();

            DBParameterCollection parameter = new DBParameterCollection();
            parameter.Add(new DBParameter("@ACCOUNTKEY", accountKey, DbType.Int32));

            DataServices.ExecSQL(provider, sql, parameter, out ds).Assert();

            // Select is deferred, so the rows are converted only when the caller enumerates them.
            // Each row yields the first column of the first table, cast to int.
            return ds.Tables[0].Rows.Cast<DataRow>().Select(x => { return Converter.CastToInt(x[0]); });
        }

        /// <summary>
        /// Constructs a query to retrieve a list of responsible identities
        /// </summary>
        /// <returns></returns>
        private string ResponsiblePartyKeysQuery()
        {
            // The current-date function comes from the provider's SQL dialect, so the text fits
            // the target database, while the account key stays a bound parameter. The query
            // returns the IDKEY of every log row whose responsible party has at least one record
            // for the account effective on or before today.
            return string.Format(@"
SELECT RPL.IDKEY 
FROM	
	(SELECT MAX(EFFDATE) AS EFFDATE, RESPONSIBLEPARTYKEY 
	 FROM BILLING.RESPONSIBLEPARTY 
	 WHERE ACCOUNTKEY=@ACCOUNTKEY AND EFFDATE <= {0}
	 GROUP BY RESPONSIBLEPARTYKEY) RP
	INNER JOIN BILLING.RESPONSIBLEPARTYLOG RPL ON RPL.RESPONSIBLEPARTYKEY = RP.RESPONSIBLEPARTYKEY
",SetupComponent.UserInfo.GetProvider().Dialect.RenderCurrentDateFunction());
        }
    }
}
