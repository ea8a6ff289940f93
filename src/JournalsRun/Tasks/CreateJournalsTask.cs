/*
 * Turns each transaction row in the shared context into a journal entry, then maps all built
 * entries onto the context's statement builder. Invoke creates a fresh journal collection and runs
 * CreateJournalEntries, and runs SaveJournalEntries only if that succeeds. For each row,
 * PopulateJournalInfo copies the number, date, fiscal period, user and absolute amount.
 * ProcessJournalTransaction then picks the credit and debit event handlers from JournalSetups,
 * loads the source account or deposit transaction, and resolves the budget numbers the handlers
 * return. Failed rows are logged and skipped, so the run ends as a warning, while an unexpected
 * exception stops the loop and fails the run.
 */
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Core.Schema;
using Welririx.Core.BatchProcessing;
using Welririx.Resources;
using Welririx.Billing.BillingCommon;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.JournalsRun.Tasks {
  public class CreateJournalsTask : JournalsRunTask {


    /// <summary>
    /// Holds the journals built during one Invoke. It is replaced at the start of each run, filled
    /// by CreateJournalEntries and read by SaveJournalEntries, and it is null until Invoke first
    /// reaches that point.
    /// </summary>
    public IJournalCollection Journals { get; private set; }

    #region Constructors
    public CreateJournalsTask()
      : base() { }
    public CreateJournalsTask(JournalsContext context)
      : base(context) { }
    #endregion

    #region Abstract Methods
    /// <summary>
    /// This method should be overriden for Tasks to perform their own   
    ///  particular operation.
    /// </summary>
    public override void Invoke() {

      // result stays success through failed rows, because CreateJournalEntries resets it for each
      // row; those failures are reported through hasError instead.
      Result result = Result.Success;
      bool hasError = false;
      // A halting task does nothing and finishes with a success result. The inner test repeats the
      // halting check together with the null check on Transactions, and a null Transactions table
      // also leaves result as success.
      if (IsHalting == false) {
        try {
          if ((Context.Transactions != null) && (IsHalting == false)) {

            // A new collection for each run keeps journals from an earlier Invoke out of this
            // save.
            Journals = ServerApplication.NewComponent<IJournalCollection>(Context.User);
            if (result.IsSuccess) {
              result += CreateJournalEntries(ref hasError);
            }
            // Saving is skipped only when creating failed, which happens when an exception broke
            // the row loop; skipped rows alone do not stop the save.
            if (result.IsSuccess) {
              result += SaveJournalEntries();
            }
            // Besides logging the result, a failure flags the cloned journal run as processed with
            // exception.
            if (result.HasFailed) {
              Context.LogException(result, this);
              ((IJournalRunBase)Context.ClonedJournal).ProcessedWithException = true;
            }
          }
        }
        catch (System.Exception ex) {
          // An exception outside the row loop is wrapped as an error result and handled the same
          // way as a failed result.
          result = result + new Result(this, 7346996L, ResultSeverity.Error, ex);
          Context.LogException(result, this);
          ((IJournalRunBase)Context.ClonedJournal).ProcessedWithException = true;
        }
      }

      // Example: with 10 rows of which 2 fail to populate, both steps return success but hasError
      // is true, so the run result becomes a warning instead of plain success. An earlier failure
      // is kept as it is.
      if (result.IsSuccess) {
        if (hasError == true) {
          result = new Result(0, ResultSeverity.Warning, "At least one transaction has encountered an error during processing");
        }
      }

      // Stored whatever the outcome, including the untouched success of a halting task.
      LastInvocationResult = result;
    }

    private Result CreateJournalEntries(ref bool hasError) {
      Result result = Result.Success;

      ProcessLog.Publish("CreateJournalTask:CreateJournalEntries", "Create Create Journal Entries started.");

      foreach (DataRow transactionEntry in Context.Transactions.Rows) {

        // Halting is checked before each row, so journals already built stay in the collection and
        // are still saved by Invoke.
        if (IsHalting == true) {
          break;
        }

        try {

          // Each row gets its own journal, created with the cloned run's user info rather than the
          // task user.
          IJournal journal = ServerApplication.NewComponent<IJournal>(Context.ClonedJournal.UserInfo);
          journal.BatchFlags = ComponentBatchFlags.CheckLastBatchUpdated
              | ComponentBatchFlags.UseBusinessConditions
              | ComponentBatchFlags.UseSchema;

          // journal is passed by ref, though PopulateJournalInfo only sets its properties.
          result = PopulateJournalInfo(transactionEntry, ref journal, ref hasError);
          if (result.IsSuccess) {
            result = Journals.Add(journal);
            // A journal that cannot be added counts as a row error, as a row that fails to
            // populate does.
            hasError = hasError || result.HasFailed;
          }
          if (result.HasFailed) {
            // A row that fails to populate or to be added is written to the process log and result
            // is reset to success, so one bad transaction skips only itself and the loop goes on.
            result = result + ProcessLog.Save(1, result, "CreateJournalsTask:PopulateJournalInfo", Context.ClonedJournal.JournalRunKey, Context.User, UserExceptionProcessType.RLB, Context.ClonedJournal.Schedule.ScheduleKey);
            result = Result.Success;
          }
        }
        catch (System.Exception ex) {
          // Unlike a failed row, an exception here stops the whole loop and leaves a failed
          // result. Invoke then skips the save and logs the error.
          result = result + new Result(this, 7346997L, ResultSeverity.Error, ex);
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// Fills one journal from a transaction row and returns the combined result. It sets the
    /// caller's hasError when the row fails and never clears it. Field checks carry on after a
    /// failure, so one call can report several errors.
    /// </summary>
    public Result PopulateJournalInfo(DataRow transaction, ref IJournal journal, ref bool hasError) {

      Result result = Result.Success;
      // rowHasError marks a missing required column; when it is set, the handler and budget number
      // step is skipped.
      bool rowHasError = false;
      try {

        if (transaction["TRANSACTIONNUMBER"] != null) {
          journal.TransactionNumber = Converter.ConvertToInt64(transaction["TRANSACTIONNUMBER"]);
        }
        else {
          rowHasError = true;
          result = result + new Result(7346996L, ResultSeverity.Error, "TRANSACTIONNUMBER is null");
        }

        if (transaction["TRANSACTIONDATETIME"] != null) {
          journal.TransactionDateTime = Convert.ToDateTime(transaction["TRANSACTIONDATETIME"]);

          int fiscalYear = 0;
          int acountingPeriod = 0;
          // Only the date part selects the fiscal year and period; a value of zero in either out
          // argument means no period was found.
          Context.FiscalService.GetYearAndPeriodForTranDate(Convert.ToDateTime(transaction["TRANSACTIONDATETIME"]).Date, out fiscalYear, out acountingPeriod);

          // The period is taken only if nothing has failed so far and both values are positive.
          // Otherwise an error is added but rowHasError stays unset, so ProcessJournalTransaction
          // still runs and the failed result marks hasError at the end.
          if (result.IsSuccess && fiscalYear > 0 && acountingPeriod > 0) {
            journal.FiscalYear = fiscalYear;
            journal.AccountingPeriod = acountingPeriod;
          }
          else {
            result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: PopulateJournalInfo - No Fiscal Year or Accounting Period for Transaction Date " + journal.TransactionDateTime.ToShortDateString());
          }
        }
        else {
          rowHasError = true;
          result = result + new Result(7346996L, ResultSeverity.Error, "TRANSACTIONDATETIME is null on Transaction number " + journal.TransactionNumber);
        }

        if (transaction["TRANSACTIONBY"] != null) {
          // An empty TRANSACTIONBY falls back to the context user's name.
          if (transaction["TRANSACTIONBY"].ToString() != "") {
            journal.TransactionBy = transaction["TRANSACTIONBY"].ToString();
          }
          else {
            journal.TransactionBy = Context.User.UserName;
          }
        }
        else {
          rowHasError = false;
          result = result + new Result(7346996L, ResultSeverity.Error, "TRANSACTIONBY is null on Trnansaction number " + journal.TransactionNumber);

        }

        decimal dtransactionAmount = new decimal(0);
        if (transaction["TRANSACTIONAMOUNT"] != null) {
          dtransactionAmount = Convert.ToDecimal(transaction["TRANSACTIONAMOUNT"]);
        }
        else {
          rowHasError = true;
          result = result + new Result(7346996L, ResultSeverity.Error, "TRANSACTIONAMOUNT is null on Trnansaction number " + journal.TransactionNumber);

        }
        // The amount is stored as its absolute value: -25.50 becomes 25.50 and 40.00 stays 40.00,
        // so the journal does not keep the sign.
        if (dtransactionAmount >= 0) {
          journal.Amount = dtransactionAmount;
        }
        else {
          journal.Amount = dtransactionAmount * (-1);
        }

        // Handler and budget number lookups run only when no required column was missing.
        if (!(rowHasError)) {
          result = result + ProcessJournalTransaction(transaction, ref journal);
        }

        if (rowHasError || (result.HasFailed)) {
          hasError = true;
        }
      }
      catch (System.Exception exception) {
        // An exception here or in ProcessJournalTransaction ends up as a row error, including the
        // NotSupportedException thrown for an unknown origin.
        hasError = true;
        result = result + new Result(this, 7346997L, ResultSeverity.Error, exception);
      }

      return result;

    }

    /// <summary>
    /// Sets the journal's origin and its credit and debit budget numbers. It finds the event
    /// handlers for the row's designator and type, and loads the source transaction named by
    /// ORIGIN. It then invokes both handlers to get budget number codes and resolves each code
    /// through the budget number service.
    /// </summary>
    public Result ProcessJournalTransaction(DataRow row, ref IJournal journal) {

      Result result = Result.Success;
      object creditBudggetNumberCode = null;
      object debitBudgetNumberCode = null;
      int transactionDesignator = 0;
      int transactionType = 0;

      IBudgetNumber creditBN;
      IBudgetNumber debitBN;

      // If either column is null, both values stay 0 and the setup lookup searches for 0 and 0.
      if ((row["TRANSACTIONDESIGNATOR"] != null) && (row["TRANSACTIONTYPE"] != null)) {
        transactionDesignator = Converter.CastToInt(row["TRANSACTIONDESIGNATOR"]);
        transactionType = Converter.CastToInt(row["TRANSACTIONTYPE"]);
      }
      int i = 0;
      IEventHandler leCrEventHandler = null;
      IEventHandler leDrEventHandler = null;

      // JournalSetups is scanned row by row: columns 0 and 1 hold the designator and type, and
      // columns 2 and 3 hold the credit and debit handlers. The first match wins; for example,
      // designator 3 and type 5 take the handlers from the first setup row holding 3 and 5.
      for (i = 0; i < Context.JournalSetups.GetLength(0); i++) {
        if (((int)Context.JournalSetups[i, 0] == transactionDesignator) && (int)Context.JournalSetups[i, 1] == transactionType) {

          leCrEventHandler = Context.JournalSetups[i, 2] as IEventHandler;
          leDrEventHandler = Context.JournalSetups[i, 3] as IEventHandler;
          break;
        }
      }
      // A handler counts as not found if it is missing, is not an IEventHandler, or has a
      // HandlerKey of 1 or less. Both sides are checked before returning, so one result can carry
      // both errors.
      if ((leCrEventHandler == null) || (leCrEventHandler.HandlerKey <= 1)) {
        result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - GetEventHandler for CREDITS from JournalSetups by Designator and Type failed for Designator - '" + (TransactionDesignator)transactionDesignator + "', and Type - '" + (TransactionType)transactionType + "'. " +
          "TRANSACTIONNUMBER = " + Converter.CastToInt(row["TRANSACTIONNUMBER"]));
      }
      if ((leDrEventHandler == null) || (leDrEventHandler.HandlerKey <= 1)) {
        result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - GetEventHandler for DEBITS from JournalSetups by Designator and Type failed for Designator - '" + (TransactionDesignator)transactionDesignator + "', and Type - '" + (TransactionType)transactionType + "'. " +
          "TRANSACTIONNUMBER = " + Converter.CastToInt(row["TRANSACTIONNUMBER"]));
      }
      // Returning here means the source transaction is never loaded when either handler is
      // missing.
      if (result.HasFailed) {
        return result;
      }

      // 'A' rows come from account transactions and 'D' rows from deposit transactions. Any other
      // origin throws, and PopulateJournalInfo turns that into a row error.
      switch (row["ORIGIN"].ToString()) {
        case "A": IAccountTransaction accountTransaction = ServerApplication.NewComponent<IAccountTransaction>();
          accountTransaction.TransactionNumber = Converter.ConvertToInt64(row["TRANSACTIONNUMBER"]);
          result = accountTransaction.LoadByKey();
          // If the load finds no row, the handlers are not invoked and both codes stay null. A
          // load that still counts as success then falls into the missing-code errors below.
          if (result.IsSuccess && (!result.IsNoDataFound)) {

            try {
              // Each handler returns its budget number code through the out argument. A thrown
              // exception is added to result, which skips the budget number step below.
              result = result + ServerApplication.InvokeSpecificEvent(leCrEventHandler, Context.ClonedJournal.UserInfo, out creditBudggetNumberCode, accountTransaction.Account, accountTransaction);
              result = result + ServerApplication.InvokeSpecificEvent(leDrEventHandler, Context.ClonedJournal.UserInfo, out debitBudgetNumberCode, accountTransaction.Account, accountTransaction);
            }
            catch (System.Exception exception) {
              result = result + new Result(this, 7346993L, ResultSeverity.Error, exception);
            }
          }
          if (result.IsSuccess) {

            // Account rows get the Credit origin, while deposit rows get Deposit.
            journal.Origin = JournalOrigin.Credit;
            if (creditBudggetNumberCode != null) {
              // The code is passed as text, and a null budget number from the service is an error.
              // Credit and debit are checked separately, so both failures can be reported.
              Context.BudgetNumberService.GetBudgetNumberForCode(creditBudggetNumberCode.ToString(), out creditBN);
              if (creditBN != null) {
                journal.CreditBudgetNumber = creditBN;
              }
              else {
                result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ValidateBudgetNumberCode failed for CreditBudgetNumberCode -'" + creditBudggetNumberCode + "', for AccountTransaction - " + accountTransaction.TransactionNumber);
              }
            }
            else {
              result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - Formula did not return CreditBudgetNumberCode, for AccountTransaction - " + accountTransaction.TransactionNumber);
            }
            if (debitBudgetNumberCode != null) {
              Context.BudgetNumberService.GetBudgetNumberForCode(debitBudgetNumberCode.ToString(), out debitBN);
              if (debitBN != null) {
                journal.DebitBudgetNumber = debitBN;
              }
              else {
                result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ValidateBudgetNumberCode failed for DebitBudgetNumberCode -'" + debitBudgetNumberCode + "', for AccountTransaction - " + accountTransaction.TransactionNumber);
              }
            }
            else {
              result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - Formula did not return DebitBudgetNumberCode, for AccountTransaction - " + accountTransaction.TransactionNumber);
            }

          }
          break;

        // Follows the same steps as the account case, against a deposit transaction keyed by
        // DepositTransactionNumber.
        case "D": IDepositTransaction depositTransaction = ServerApplication.NewComponent<IDepositTransaction>();
          depositTransaction.DepositTransactionNumber = Converter.ConvertToInt64(row["TRANSACTIONNUMBER"]);
          result = depositTransaction.LoadByKey();
          if (result.IsSuccess && (!result.IsNoDataFound)) {
            try {
              result = result + ServerApplication.InvokeSpecificEvent(leCrEventHandler, Context.ClonedJournal.UserInfo, out creditBudggetNumberCode, depositTransaction.Account, depositTransaction);
              result = result + ServerApplication.InvokeSpecificEvent(leDrEventHandler, Context.ClonedJournal.UserInfo, out debitBudgetNumberCode, depositTransaction.Account, depositTransaction);
            }
            catch (System.Exception exception) {
              result = result + new Result(this, 7346993L, ResultSeverity.Error, exception);
            }
          }
          if (result.IsSuccess) {
            journal.Origin = JournalOrigin.Deposit;
            if (creditBudggetNumberCode != null) {
              Context.BudgetNumberService.GetBudgetNumberForCode(creditBudggetNumberCode.ToString(), out creditBN);
              if (creditBN != null) {
                journal.CreditBudgetNumber = creditBN;
              }
              else {
                result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ValidateBudgetNumberCode failed for CreditBudgetNumberCode -'" + creditBudggetNumberCode + "', for DepositTransaction - " + depositTransaction.DepositTransactionNumber.ToString());
              }
            }
            else {
              result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - Formula did not return CreditBudgetNumberCode, for DepositTransaction - " + depositTransaction.DepositTransactionNumber.ToString());
            }
            if (debitBudgetNumberCode != null) {
              Context.BudgetNumberService.GetBudgetNumberForCode(debitBudgetNumberCode.ToString(), out debitBN);
              if (debitBN != null) {
                journal.DebitBudgetNumber = debitBN;
              }
              else {
                result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ValidateBudgetNumberCode failed for DebitBudgetNumberCode -'" + debitBudgetNumberCode + "', for DepositTransaction - " + depositTransaction.DepositTransactionNumber.ToString());
              }
            }
            else {
              result = result + new Result(7346996L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - Formula did not return DebitBudgetNumberCode, for DepositTransaction - " + depositTransaction.DepositTransactionNumber.ToString());
            }

          }
          break;
        default:
          throw new System.NotSupportedException();
      }

      return result;
    }

    /// <summary>
    /// For each built journal, sets its schema attributes on the context's statement builder. The
    /// add user and the current local time go in as audit values, and the modification and flag
    /// columns are set to DBNull.
    /// </summary>
    private Result SaveJournalEntries() {

      Result result = Result.Success;
      ProcessLog.Publish("SaveJournalTask: SaveJournalEntries", "Started Committing " + Journals.Count + " Journal Entry(ies) to database.");
      if (result.IsSuccess) {
        try {
          foreach (IJournal journal in Journals) {
            // A journal reaches the collection only after PopulateJournalInfo succeeded, which
            // needs both budget numbers set, so the BudgetNumberKey reads have a budget number to
            // use. Origin is written as the char value of the enum member.
            Context.Builder.AssociateWith(journal)
              .SetValueFor(journal.GetBusinessSchema().Attributes["AccountingPeriod"], journal.AccountingPeriod, typeof(int))
              .SetValueFor(journal.GetBusinessSchema().Attributes["AddBy"], Context.User.UserName, typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["AddDateTime"], System.DateTime.Now, typeof(System.DateTime))
              .SetValueFor(journal.GetBusinessSchema().Attributes["Amount"], journal.Amount, typeof(decimal))
              .SetValueFor(journal.GetBusinessSchema().Attributes["CreditBudgetNumberKey"], journal.CreditBudgetNumber.BudgetNumberKey, typeof(int))
              .SetValueFor(journal.GetBusinessSchema().Attributes["DebitBudgetNumberKey"], journal.DebitBudgetNumber.BudgetNumberKey, typeof(int))
              .SetValueFor(journal.GetBusinessSchema().Attributes["Description"], journal.Description, typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["FiscalYear"], journal.FiscalYear, typeof(int))
              .SetValueFor(journal.GetBusinessSchema().Attributes["ModBy"], DBNull.Value, typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["ModDateTime"], DBNull.Value, typeof(System.DateTime))
              .SetValueFor(journal.GetBusinessSchema().Attributes["MultiDistributionalFlag"], DBNull.Value, typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["Origin"], (char)EnumerationUtil.GetValue<JournalOrigin>(journal.Origin.ToString()), typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["TaxInclusiveFlag"], DBNull.Value, typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["TransactionBy"], journal.TransactionBy, typeof(string))
              .SetValueFor(journal.GetBusinessSchema().Attributes["TransactionDateTime"], journal.TransactionDateTime, typeof(System.DateTime))
              .SetValueFor(journal.GetBusinessSchema().Attributes["TransactionNumber"], journal.TransactionNumber, typeof(Int64))
              .SetValueFor(journal.GetBusinessSchema().Attributes["JournalRunKey"], Context.ClonedJournal.JournalRunKey, typeof(int));
          }
        }
        catch (System.Exception exception) {
          // An exception stops the loop, so journals after the failing one are not mapped. The
          // exception is logged before it is added to result.
          Context.LogException(result, "Failed when saving JournalsCollection record.");
          result = result + new Result(this, 7346996L, ResultSeverity.Error, exception);
        }
      }
      return result;
    }

    #endregion
  }
}
