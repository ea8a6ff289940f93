using System;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Business;
using Welririx.Core.Data;
namespace Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement
{
    /// <summary>
    /// To manage CDR accounts..
    /// </summary>
    public class CdrAccountManager : BaseAccountManager
    {
        #region Constructors

        /// <summary>
        /// Parameterized constructor. Polpulates base 
        /// class properties.
        /// </summary>
        /// <param name="commitNumber">Commitment Number.</param>        
        public CdrAccountManager(int commitNumber) : base(commitNumber)
        {
        }
        #endregion 

        /// <summary>
        /// Gets the DataSet of accounts and related Generic Service 
        /// that qualify for initialization.
        /// </summary>
        /// <param name="billRun">BillRun object.</param>
        /// <param name="lastRecordStart">Last Record Start Index.</param>
        /// <returns>Returns QualifyingAccounts DataSet object.</returns>
        public override DataSet LoadQualifyingAccountsForInitialization(IBillRun billRun,int lastRecordStart)
        {
            // Regular and final runs here load no initialization data, so an empty DataSet is
            // returned.
            return new DataSet();
        }

        /// <summary>
        /// Gets the DataSet of accounts and related UnbilledReading Service that 
        /// qualify for initialization.
        /// </summary>
        /// <param name="assetType">Asset type.</param>
        /// <param name="billRun">BillRun object.</param>
        /// <param name="lastRecordStart">Last Record Start Index.</param>
        /// <returns>Returns UnbilledMeterReading DataSet object.</returns>
        public override DataSet GetUnbilledMeterReadingQuery(ServiceDefinitionAssetType assetType, IBillRun billRun,int lastRecordStart)
        {
            // No unbilled meter readings are loaded; an empty DataSet is returned for any asset
            // type.
            return new DataSet();
        }
        /// <summary>
        /// Gets the DataSet of accounts and related UnbilledReading Service that qualify for initialization.
        /// </summary>
        /// <param name="billRun">BillRun object.</param>
        /// <param name="lastRecordStart">Last Record Start Index.</param>
        /// <returns>Returns UnbilledMeterReading DataSet object.</returns>
        public override DataSet GetStormWaterUnbilledReadingQuery(IBillRun billRun,int lastRecordStart)
        {
            return new DataSet();
        }
        /// <summary>
        /// To fetch account activities.
        /// </summary>
        /// <param name="clonedBillRun">BillRun.</param>
        /// <param name="lastRecordStart">Last Record Start Index.</param>
        /// <param name="parameters">Database parameters.</param>
        /// <returns>Returns Account activity query.</returns>
        public override string GetAccountActivitiesQuery(IBillRun clonedBillRun, int lastRecordStart, DBParameterCollection parameters)
        {
            // Like the interim query, the paged account derived table leads the FROM part so each
            // page covers only the accounts after lastRecordStart.
            return "SELECT " + GetCdrAccountActivitiesSelectClause(clonedBillRun, parameters) + " FROM " + GetCdrAccountActivitiesFromClause(clonedBillRun, lastRecordStart, parameters) + " WHERE " + GetCdrAccountActivitiesWhereClause(clonedBillRun, parameters);
        }
        /// <summary>
        /// Gets the where clause for the derived table which contains qualifying account keys.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="parameters">Db parameters.</param>
        /// <returns>Returns where clause.</returns>
        protected override string GetDerivedTableWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // Get the account expression.
            string accountExpression = string.Empty;
            // Preselected runs restrict to accounts flagged "Y" on PreSelectedForBillRun;
            // otherwise all active accounts ("A") qualify.
            if (clonedBillRun.IsPreselected) // Preselected.
            {
                DBParameter preSelected = new DBParameter("@PreSelected", "Y", DbType.String);
				AddParameter(parameters, preSelected);
                accountExpression += Dialect.RenderUpperExpression("Account.PreSelectedForBillRun", preSelected.Name);
            }
            else // All
            {
                DBParameter activeStatus = new DBParameter("@ActiveStatus", "A", DbType.String);
                AddParameter(parameters, activeStatus);
				accountExpression = Dialect.RenderUpperExpression("Account.AccountStatus", activeStatus.Name);
            }

            // Get the other conditions.
            string otherWhereExpression = GetBillRunQualifyingAccountWhereClause(clonedBillRun) + " AND ( ( " + accountExpression + " ) ";

            // If it is not preselected, a final bill needs also to include final billed accounts.
            if (!clonedBillRun.IsPreselected)
            {
                DBParameter finalStatus = new DBParameter("@FinalStatus", "F", DbType.String);
                AddParameter(parameters, finalStatus);
                DBParameter finalBill = new DBParameter("@FinalBill", "N", DbType.String);
                AddParameter(parameters, finalBill);

                // Accounts with status "F" whose FinalBillFlag is still "N" are included so a
                // final bill can still be produced for them.
                otherWhereExpression += " OR (" + Dialect.RenderUpperExpression("Account.AccountStatus", finalStatus.Name)
									+ " AND " + Dialect.RenderUpperExpression("Account.FinalBillFlag", finalBill.Name) + ") ";
            }

            // Closes the group opened above; without it the OR would bind to the qualifying
            // account conditions and widen the result.
            otherWhereExpression += " ) ";
            return otherWhereExpression;
        }
        /// <summary>
        /// To frame Account Activities Select Clause.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="parameters">Database Parameters.</param>
        /// <returns>Account activities select clause.</returns>
        private string GetCdrAccountActivitiesSelectClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            DBParameter feeAmount;
            // AppFeeKey, quantity, amount and paid status come from the application fee join;
            // constant 1 placeholders stand in for AccountServiceKey and DepositChargeKey.
            string sql = GetAccountActivitiesSelectClause(clonedBillRun, parameters) + ", AccountActivity.APPFEEKEY," +
						 "ApFee.QTY AS APPFEEQUANTITY, " + HelperMethods.GetNullFunc(clonedBillRun.GetProvider().PlatformVendor, "ApFee.AMT", 0, "@FeeAmount", out feeAmount) + "AS APFEEAMOUNT, " +
                         "ApFee.STAT AS APFEEPAIDSTATUS, 1 as AccountServiceKey, 1 as DepositChargeKey ";
            // The fee amount parameter is produced by GetNullFunc, so it can only be added after
            // the select text is built.
            AddParameter(parameters, feeAmount);
            return sql;
        }
        /// <summary>
        /// To frame Account Activities From Clause.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="lastRecordStart">Last Record Start Index.</param>
        /// <param name="parameters">Database Parameters.</param>
        /// <returns>Account activities from clause.</returns>
        private string GetCdrAccountActivitiesFromClause(IBillRun clonedBillRun, int lastRecordStart, DBParameterCollection parameters)
        {
            // LEFT JOIN keeps activity rows with no application fee; a missing amount becomes 0
            // through the null function.
            return GetPagedAccountsQuery(clonedBillRun, lastRecordStart, parameters) + GetAccountActivitiesFromClause(clonedBillRun, parameters) + " LEFT JOIN CDR.APFEE ApFee ON ApFee.ApFeeKey=AccountActivity.AppFeeKey ";
        }
        /// <summary>
        /// To frame Account Activities Where Clause.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="parameters">Database Parameters.</param>
        /// <returns>Account activities where clause.</returns>
        private string GetCdrAccountActivitiesWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
			// Controlled through service rules.            
            DBParameter billingFamily = new DBParameter("@BillingFamily", (int)BillingFamily.RegularAndFinal, DbType.Int32);
            AddParameter(parameters, billingFamily);
            // One-off charges count only when charged on or before the end of the billing period.
            DBParameter toDate = new DBParameter("@ToDate", clonedBillRun.BillingPeriodToDate, DbType.DateTime);
            AddParameter(parameters, toDate);
            DBParameter typeIndicator = new DBParameter("@TypeIndicator", (int)LineItemTypeIndicator.Application, DbType.Int32);
            AddParameter(parameters, typeIndicator);
            
			// Key values greater than 1 mark a real linked record. A one-off charge dated by @ToDate
			// qualifies, one of the application type only when it is of this bill type.
			return " BillTypeLineItemSetup.BillTypeKey > 1 AND BillType.BillingFamily=@BillingFamily " +
                   " AND ( ( AccountActivity.OneoffChargeKey>1 AND OneoffCharge.ChargedDTTM <= @ToDate AND LineItemSetup.TYPEINDICATOR<>@TypeIndicator ) " +
                   " OR ( AccountActivity.OneOffChargeKey>1 AND OneoffCharge.ChargedDTTM <= @ToDate  " +
                   " AND LineItemSetup.TYPEINDICATOR=@TypeIndicator AND OneoffCharge.BillTypeKey=BillTypeLineItemSetup.BillTypeKey ) " +
                   " OR AccountActivity.PaymentKey>1 " + " OR AccountActivity.PenaltyKey>1 " +
                   " OR AccountActivity.AdjustmentKey>1 " + " OR AccountActivity.AppFeeKey>1 ) " + 
				   GetAccountActivitiesWhereClause(clonedBillRun, parameters);
        }
    }
}
