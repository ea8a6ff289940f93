/*
 * Reports Direct Debit run progress by copying the counters of a run's process data into a
 * snapshot and then writing them to storage in one transaction. Invoke first reloads the run
 * record by key, overwrites its count fields and adds the snapshot totals, then adds the
 * snapshot's processed counts to the counters in the run schedule task's condition. A static lock
 * makes every ProgressTask in the process take turns on these load-modify-update steps. The
 * transaction is committed only if both updates succeed and is rolled back otherwise.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.DirectDebit.Tasks
{
  /// <summary>
  /// Each value is read once, in the constructor, and cannot be changed later, so it reflects the
  /// process data at that moment.
  /// </summary>
  public class ProgressRunSnapShot
  {
    public int TotalAccounts { get; private set; }
    public int TotalAchEntries { get; private set; }
    public decimal TotalACHEntryAmount { get; private set; }
    public int TotalPaymentBatchCount { get; private set; }

    //DirectDebitProcessData takes
    //built up over the life
    //of the run.
    
    public int ProcessedPrenoteAccounts { get; private set; }
    public int ProcessedAccounts { get; private set; }
	public int ProcessedACHEntries { get; private set; }
    public int ProcessedBills { get; private set; }
    public int ProcessedPaymentBatch { get; private set; }
	
	//Constructor
    public ProgressRunSnapShot(DDRProcessDataBase directDebitProcessData)
    {
      // These totals are added to the stored run record in UpdateDirectDebitRun.
      this.TotalAccounts = directDebitProcessData.DDRunAccountsCount;
      this.TotalAchEntries = directDebitProcessData.DDACHEntriesCount;
      this.TotalACHEntryAmount = directDebitProcessData.DDRunDebitAmount;
      this.TotalPaymentBatchCount = directDebitProcessData.DDRunPaymentBatchCount;

      // These processed counts are added to the task condition counters in UpdateTaskCondition.
      this.ProcessedPrenoteAccounts = directDebitProcessData.DDRunBanksPreNoted;
      this.ProcessedAccounts = directDebitProcessData.DDRunAccountsDebitedCount;
      this.ProcessedACHEntries = directDebitProcessData.DDACHEntriesCount;
      this.ProcessedBills = directDebitProcessData.DDRunBillsDebited;
      this.ProcessedPaymentBatch = directDebitProcessData.DDRunPaymentBatchCount;
    }
  }

  public class ProgressTask : WelririxContextTask
  {
    #region Public Methods

    public IDirectDebitRun DirectDebitRun { get; private set; }
    public ProgressRunSnapShot ProgressRunSnapShot { get; private set; }
    public DDRProcessDataBase DirectDebitProcessData { get; private set; }
	
    /// <summary>
    /// The snapshot is taken here, not in Invoke, so Invoke reports the figures as they were when
    /// the task was built.
    /// </summary>
    public ProgressTask( IDirectDebitRun run, DDRProcessDataBase directDebitProcessData )
    {
      ProgressRunSnapShot progressRunSnapShot = new ProgressRunSnapShot(directDebitProcessData);

      if(directDebitProcessData == null)
        throw new ArgumentNullException("directDebitProcessData");

      if(progressRunSnapShot == null)
        throw new ArgumentNullException("progressRunSnapShot");

      this.ProgressRunSnapShot = progressRunSnapShot;
      this.DirectDebitProcessData = directDebitProcessData;
      this.DirectDebitRun = run;
    }

    public override void Invoke()
    {
      // The result is assigned rather than combined, so it replaces any earlier result of this
      // task.
      this.LastInvocationResult = this.UpdateProcessProgress();
    }

    #endregion

    #region Private Members

    private Result UpdateProcessProgress()
    {
      // If the transaction cannot be started, no update is attempted and that failure is returned.
      Result result = this.DirectDebitRun.BeginTransaction( "UpdateProcessProgress" );

      if(result.IsSuccess)
      {
        try
        {
          // The lock object is static, so two tasks cannot interleave their reads and writes of
          // the same run and condition counters. Commit and rollback happen outside the lock.
          lock(ProgressTask._sync)
          {
            IDirectDebitRun ddRunInDb;
            // The task condition is updated only after the run record updated successfully, and it
            // is read from the run loaded here.
            result += this.UpdateDirectDebitRun(out ddRunInDb);

            if(result.IsSuccess)
            {
              result += this.UpdateTaskCondition(ddRunInDb);
            }
          }
          
          if(result.IsSuccess)
            result += this.DirectDebitRun.CommitTransaction( "UpdateProcessProgress" );
          else
            result += this.DirectDebitRun.RollBackTransaction( "UpdateProcessProgress" );
        }
        catch(Exception ex)
        {
          // The exception is not rethrown; the error and the rollback outcome are carried in the
          // returned result.
          result += new Result(1364998, ResultSeverity.Error, ex);
          result += this.DirectDebitRun.RollBackTransaction( "UpdateProcessProgress" );
        }
      }

      return result;
    }

    private Result UpdateTaskCondition( IDirectDebitRun ddRunInDb )
    {
      Result result = Result.Success;

      // The condition is read through the freshly loaded run, but it is written back through
      // this.DirectDebitRun's schedule task. Counters accumulate: a stored AccountsProcessed of 40
      // plus a snapshot value of 10 gives 50.
      DirectDebitRunTaskCondition tc = ddRunInDb.Schedule.Task.GetCondition<DirectDebitRunTaskCondition>();
      tc.DirectDebitRunKey = this.DirectDebitRun.DirectDebitRunKey;

      tc.AccountsPrenoted += this.ProgressRunSnapShot.ProcessedPrenoteAccounts;
      tc.AccountsProcessed += this.ProgressRunSnapShot.ProcessedAccounts;
	  tc.ACHEntriesCreated += this.ProgressRunSnapShot.ProcessedACHEntries;
      tc.BillsProcessed += this.ProgressRunSnapShot.ProcessedBills;
      tc.PaymentBatchCreated += this.ProgressRunSnapShot.ProcessedPaymentBatch;
      // Status and the descriptive fields below are overwritten on every progress update.
      tc.Status = "Running";

      tc.ExtractDate = this.DirectDebitProcessData.DDRunExtractThroughDate;
      tc.BillType = this.DirectDebitProcessData.DDRunBillTypeKey;
      tc.BillingCycle = this.DirectDebitProcessData.DDRunBillingCycle;
      tc.RunBy = this.DirectDebitProcessData.DDRunBy;

      this.DirectDebitRun.Schedule.Task.SetCondition<DirectDebitRunTaskCondition>(tc);
      result += this.DirectDebitRun.Schedule.Task.Update();

      return result;
    }

    private Result UpdateDirectDebitRun(out IDirectDebitRun ddRunInDb)
    {
      Result result = Result.Success;

      // Loading a new component by key means the additive fields build on the stored values and
      // not on the in-memory copy.
      IDirectDebitRun ddRun = Welririx.Core.ServerApplication.NewComponent<IDirectDebitRun>(this.DirectDebitRun.UserInfo);
      ddRun.DirectDebitRunKey = this.DirectDebitRun.DirectDebitRunKey;
      result += ddRun.LoadByKey();

      // The record is updated only when the load found it.
      if(ddRun.IsLoaded)
      {
        //We cannot (count) accumulated data. So, I am using the '=' assignment operators.

        ddRun.NumberOfBills = this.DirectDebitProcessData.DDRunBillsCount;
        ddRun.PreNoteBankAccountCount = this.DirectDebitProcessData.DDRunPreNoteBanksCount;
        ddRun.ACHFileName = this.DirectDebitProcessData.DDAchFileName;

        // Additive data...
        ddRun.NumberOfAccounts += this.ProgressRunSnapShot.TotalAccounts;
        // Additive fields: a stored NumberOfAccounts of 100 plus a snapshot total of 25 gives 125.
        ddRun.NumberOfACHEntries += this.ProgressRunSnapShot.TotalAchEntries;
        ddRun.ACHEntryAmount += this.ProgressRunSnapShot.TotalACHEntryAmount;
        ddRun.PaymentBatchCount += this.ProgressRunSnapShot.TotalPaymentBatchCount;

        result += ddRun.Update();
      }

      ddRunInDb = ddRun;
      return result;
    }

    private static object _sync = new object();

    #endregion
  }
}
