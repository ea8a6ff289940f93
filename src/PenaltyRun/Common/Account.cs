/*
 * Represents one account in a penalty run and the bills that qualified for it. AccountList builds
 * each instance from the account's line item rows, and LoadQualifiedBills splits those rows into
 * bills. Calculate, EvaluateUserExceptions, SavePenaltyForBills and SaveReverseTransactions then
 * pass the work down to the BillList. Failures found here are reported back through
 * Context.Accounts, which keeps the failure list for the whole run.
 */
using System;
using System.Data;

using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

using Welririx.Billing.BillingCommon;
using Welririx.Core.BatchManager.Generation;


namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    /// <summary>
    /// Summary description for Account.
    /// </summary>
    public class Account
    {
        #region Fields

        private readonly BillList _bills;
        private int _accountKey;
        private IAccount _accountComponent;

        #endregion

        #region Properties

        public PenaltyContext Context { get; protected set; }
        public IAccount AccountComponent { get { return _accountComponent; } }
        public BillList Bills { get { return _bills; } }
        public int AccountKey { get { return _accountKey; } }
        public string AccountNumber { get; set; }
        public string Group { get; set; }
        public string SubGroup { get; set; }
        public string Cycle { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// The row is optional and only supplies group, subgroup and cycle. accountComponent is
        /// required, because its key and number are read without a check, so a null one throws
        /// here.
        /// </summary>
        public Account(DataRow dataRow, PenaltyContext context, IAccount accountComponent)
        {
            if (dataRow != null)
            {
                MapValues(dataRow);
            }

            Context = context;

            _bills = new BillList();
            _accountComponent = accountComponent;
            _accountKey = accountComponent.AccountKey;
            AccountNumber = accountComponent.Number;
        }

        #endregion

        #region Methods


        /// <summary>
        /// Inserts an exception record for each evaluated user exception and stops at the first
        /// level one exception, which marks the whole account as failed. The returned result
        /// carries any database failure, which also ends the loops early.
        /// </summary>
        public Result EvaluateUserExceptions(out bool isLevelOneException)
        {
            Result result = Result.Success;
            IUserException levelOneException = null;
            foreach (Bill b in Bills)
            {
                foreach (LineItem li in b.LineItems)
                {
                    result += li.EvaluateUserException(out IUserException userException);

                    if (userException != null && userException.IsEvaluatedException)
                    {
                        // The insert uses the cloned penalty's key and this account's key, which
                        // ties each exception row to this run and this account.
                        string exceptionInsertQuery = userException.GetPopulatedExceptionInsertQuery(userException.CurrentBatchProcessException, Context.ClonedPenalty.PenaltyKey, this.AccountKey);
                        result += DatabaseOperations.ExecuteNonSelectQuery(exceptionInsertQuery, Context.ClonedPenalty.UserInfo);

                        if (userException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.Level1)
                        {
                            levelOneException = userException;
                            // This break only leaves the inner loop over line items; the check
                            // below then leaves the outer loop over bills.
                            break;
                        }
                    }

                    if (result.HasFailed)
                        break;
                }

                if (levelOneException != null)
                {
                    // Registering the level one exception puts the account on the run's failure
                    // list. That takes it out of EligibleAccounts, and AccountList.SavePenalty
                    // undoes it in its finally step.
                    Context.Accounts.AddLevel1UserException(this, levelOneException);
                    break;
                }

                if (result.HasFailed)
                    break;
            }

            isLevelOneException = levelOneException != null;
            return result;
        }

        public Result LoadQualifiedBills(DataTable newAccountBills)
        {
            Result result = Result.Success;
            // Produces one row per distinct BillKey. For example, line items with BillKeys 7, 7
            // and 9 give two bills: one loaded from two rows and one loaded from one row.
            DataTable dataTable = HelperMethods.SelectDistinct("BillKeys", newAccountBills, "BillKey");
            DataView lineItemView = newAccountBills.DefaultView;
            foreach (DataRow row in dataTable.Rows)
            {
                // The filter is set on the passed table's DefaultView and is replaced for each
                // bill. ToTable copies the matching rows into a separate table that the bill loads
                // from.
                lineItemView.RowFilter = "BillKey = " + Converter.CastToInt(row[0]);

                if (lineItemView.Count > 0)
                {
                    DataTable dtFiltered = lineItemView.ToTable();

                    result += Bills.Load(this, dtFiltered);
                    // Clearing affects only the copied table; the passed table keeps its rows.
                    dtFiltered.Clear();

                    if (result.HasFailed)
                        break;
                }
            }

            return result;
        }

        public Result Calculate()
        {
            Result result = Result.Success;
            if (Bills.Count > 0)
            {
                result += Bills.Calculate();
            }
            else
            {
                // An account without bills is an error, and AccountList.CalculatePenalty records
                // it as a failed account.
                result = new Result(1810017, ResultSeverity.Error, string.Format("Account {0} has no qualifying Bills to penalize.", AccountKey));
            }
            return result;
        }

        public Result SavePenaltyForBills()
        {
            Result result = Result.Success;
            // Saving goes ahead if at least one bill has a positive penalty plus interest.
            // Otherwise nothing is written and a note is logged, but the result stays successful,
            // so the account is not marked failed.
            if (Bills.Exists(b => b.InterestAmount + b.PenaltyAmount > 0))
            {
                result += Bills.SavePenaltyForBills();
            }
            else
            {
                ProcessLog.Publish(this, string.Format("Account#{0} qualified to be penalized, but calculated $0 total penalty amount and will be omitted.", AccountNumber));
            }
            return result;
        }

        public Result SaveReverseTransactions(ref decimal reversalTotal)
        {
            Result result = Result.Success;
            // reversalTotal is passed on by reference so the bill list can update the caller's
            // running total.
            result += Bills.SaveReverseTransactions(ref reversalTotal);

            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads group, subgroup and cycle from the account's first line item row, so these three
        /// columns must exist in that row.
        /// </summary>
        private void MapValues(DataRow row)
        {
            Group = Converter.CastToString(row["ACCTGRP"]);
            SubGroup = Converter.CastToString(row["ACCTSUBGRP"]);
            Cycle = Converter.CastToString(row["BILLINGCYCLE"]);
        }

        #endregion
    }
}
