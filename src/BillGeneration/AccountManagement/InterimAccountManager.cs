using System;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Business;
using Welririx.Core.Data;
namespace Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement
{
    /// <summary>
    /// To manage ineterim accounts..
    /// </summary>
    public class InterimAccountManager : BaseAccountManager
    {
        #region Constructors
        /// <summary>
        /// Parameterized constructor. Polpulates base 
        /// class properties.
        /// </summary>
        /// <param name="commitNumber">Commitment Number.</param>        
        public InterimAccountManager(int commitNumber)
            : base(commitNumber)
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
            // Interim runs load no initialization data, so an empty DataSet with no tables is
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
            // Interim runs load no unbilled meter readings; an empty DataSet is returned for any
            // asset type.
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
            // Clause order matters: the FROM part starts with the paged account derived table, so
            // lastRecordStart only affects which accounts are joined, not the WHERE text.
            return "SELECT " + GetInterimAccountActivitiesSelectClause(clonedBillRun, parameters) + " FROM " + GetInterimAccountActivitiesFromClause(clonedBillRun, lastRecordStart, parameters) + " WHERE " + GetInterimAccountActivitiesWhereClause(clonedBillRun, parameters);
        }
        /// <summary>
        /// Gets the where clause for the derived table which contains qualifying account keys.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="parameters">Db parameters.</param>
        /// <returns>Returns where clause.</returns>
        protected override string GetDerivedTableWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // If the account is preselected, it will also include one-off charges.
            DBParameter preSelected = new DBParameter("@PreSelected", "Y", DbType.String);
            // Registered before the clause text is built, so the parameter name used in the
            // expression already exists in the collection.
            AddParameter(parameters, preSelected);

            // The caller's Account alias is assumed; the preselection test is appended after the
            // shared qualifying clauses, so every interim account must carry the flag "Y" on
            // PreSelectedForInterimBill.
            return GetBillRunQualifyingAccountWhereClause(clonedBillRun) + GetSharedBillRunQualifyingAccountWhereClause(clonedBillRun, parameters) + " AND " + Dialect.RenderUpperExpression("Account.PreSelectedForInterimBill", preSelected.Name);
        }

        /// <summary>
        /// To frame Account Activities Select Clause.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="parameters">Database Parameters.</param>
        /// <returns>Account activities select clause.</returns>
        private string GetInterimAccountActivitiesSelectClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            DBParameter depositAmount;
            // The select list appends deposit columns after the base columns; the constant 1
            // placeholders for AppFeeKey and AccountServiceKey keep the row shape aligned with
            // other bill run kinds, and the deposit quantity is always 0.
            string sql = GetAccountActivitiesSelectClause(clonedBillRun, parameters) + ", AccountActivity.DepositChargeKey, " +
                         " 0 AS DEPOSITCHARGEQUANTITY, " + HelperMethods.GetNullFunc(clonedBillRun.GetProvider().PlatformVendor, "DepositCharge.AMOUNT", 0, "@DepositAmount", out depositAmount) + " AS DEPOSITCHARGEAMOUNT, " +
                         " DepositCharge.FULLYPAIDSTAT AS DEPOSITCHARGEISPAID, 1 as AppFeeKey, 1 as AccountServiceKey ";
            // The deposit amount parameter is only known after GetNullFunc builds the expression,
            // so it is registered here, after the SQL text that references it.
            AddParameter(parameters, depositAmount);

            return sql;
        }
        /// <summary>
        /// To frame Account Activities From Clause.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="lastRecordStart">Last Record Start Index.</param>
        /// <param name="parameters">Database Parameters.</param>
        /// <returns>Account activities from clause.</returns>
        private string GetInterimAccountActivitiesFromClause(IBillRun clonedBillRun, int lastRecordStart, DBParameterCollection parameters)
        {
            // LEFT JOIN keeps activity rows without a deposit charge; their amount then falls back
            // to 0 through the null function in the select clause.
            return GetPagedAccountsQuery(clonedBillRun, lastRecordStart, parameters) + GetAccountActivitiesFromClause(clonedBillRun, parameters) + " LEFT JOIN BILLING.DEPOSITCHARGE DepositCharge ON AccountActivity.DEPOSITCHARGEKEY = DepositCharge.DEPOSITCHARGEKEY ";
        }

        /// <summary>
        /// To frame Account Activities Where Clause.
        /// </summary>
        /// <param name="clonedBillRun">BillRun object.</param>
        /// <param name="parameters">Database Parameters.</param>
        /// <returns>Account activities where clause.</returns>
        private string GetInterimAccountActivitiesWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // Controlled through service rules.            
            DBParameter billingFamily = new DBParameter("@BillingFamily", (int)BillingFamily.Interim, DbType.Int32);
            AddParameter(parameters, billingFamily);
            // BillTypeKey must exceed 1 and the bill type must belong to the interim family;
            // one-off charge conditions are appended after the shared activity conditions.
            return " BillTypeLineItemSetup.BillTypeKey > 1 AND BillType.BillingFamily=@BillingFamily" +
                    GetAccountActivitiesWhereClause(clonedBillRun, parameters) + GetOneoffChargeWhereClause(clonedBillRun, parameters);
        }
    }
}
