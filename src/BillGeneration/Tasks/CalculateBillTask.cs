/*
 * Calculates bills for one batch of accounts in a bill run. Invoke runs a fixed sequence. It loads
 * the batch's account activities, adding settlement schedules when budget billing is switched on.
 * It then loads the qualifying accounts, with unbilled meter readings for utility runs, loads
 * their services, and calculates each account's bills. Each step runs only while the results so
 * far succeed and the task is not halting, and every step adds its outcome to one Result.
 * Accounts.LastRecordStart is passed to every query, so each invocation works on its own slice of
 * accounts.
 */
#region

using System;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Business;
using Welririx.Core.Data;

#endregion

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    public class CalculateBillTask : BillGenerationTask
    {
        /// <summary>
        /// Created anew in Invoke for every batch, before LoadAccountActivities uses it, so it
        /// always wraps the current Accounts list.
        /// </summary>
        private SettlementActivityBuilder _settlementActivityBuilder;

        #region Public Methods

        public CalculateBillTask()
        {
        }

        public CalculateBillTask(BillGenerationContext context, AccountList accounts)
            : base(context, accounts)
        {
        }

        public override void Invoke()
        {
            Result result = Result.Success;
            // A halting task skips all work and contributes a plain success.
            if (!IsHalting)
            {
                try
                {
                    if (Accounts != null)
                    {
                        // The builder must exist before LoadAccountActivities, which calls it when
                        // the budget billing switch is on.
                        _settlementActivityBuilder = new SettlementActivityBuilder(Accounts);

                        result += LoadAccountActivities();

                        if (result.IsSuccess && !IsHalting)
                        {
                            // Services are loaded in one call for the whole batch, after the
                            // qualifying accounts are known and before ProcessAccounts needs them.
                            result += Accounts.LoadAccountServicesInBatch(Context.ClonedBillRun);
                        }

                        if (result.IsSuccess && !IsHalting)
                        {
                            result += ProcessAccounts();
                        }

                        if (result.HasFailed)
                        {
                            Context.LogException(result, this);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from the steps becomes an error result and is logged, so
                    // Invoke itself does not throw.
                    result += new Result(this, ResultCode.GenericHasException, ResultSeverity.Error, exception);
                    Context.LogException(result, this);
                }

                if (result.IsSuccess)
                {
                    // On success the result is replaced by ProcessHelper.GetWarningResult, so
                    // warnings gathered during processing reach LastInvocationResult.
                    result = ProcessHelper.GetWarningResult();
                }
            }

            // Added to rather than assigned, so this invocation's outcome is combined with earlier
            // ones.
            LastInvocationResult += result;
        }

        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            // The RATING activity and the processing-start status are logged only by the batch
            // whose start record is 1.
            if (Accounts.LastRecordStart == 1)
            {
                Context.Statistics.LogPhaseStatus(Statistics.BillRunPhaseStatus.BillRunProcessingStart);
                // Recalculation runs log the phase status but do not start a RATING activity.
                if (!Context.ClonedBillRun.IsReCalculate)
                {
                    Context.Statistics.ManageActivity(TaskStarted, NullDefault.DateTimeDefault,
                        BillRunActivityType.RATING);
                }
            }

            base.OnAfterInvoke(source, e);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fetches the batch's account activities and optionally enriches them with settlement
        /// schedules. Only after that does it load accounts and meter reads. Exceptions from any of
        /// these, including enum parsing inside ProcessWaterReadings, come back as a
        /// GenericHasException error result instead of propagating.
        /// </summary>
        private Result LoadAccountActivities()
        {
            Result result = Result.Success;

            try
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Loading AccountActivities for batch of Accounts.");
                var accountActivities = Context.AccountManager.GetAccountActivities(Context.ClonedBillRun,
                    Accounts.LastRecordStart);


                // Load settlement activities
                if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.BudgetBilling))
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Loading active settlement schedules.");
                    // Settlement information goes into the same DataSet that
                    // LoadAccountsAndMeterReads later reads; if this fails, no accounts are
                    // loaded.
                    result += _settlementActivityBuilder.AddSettlementActivityInformation(Context.ClonedBillRun,
                        accountActivities);
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, string.Format("Loading active settlement schedules {0}.",
                        result.IsSuccess ? "passed" : "failed"));
                }

                if (result.IsSuccess)
                {
                    // Check the accounts found in current batch
                    ProcessLog.Publish(ProcessLog.BillRunLog, this,
                        accountActivities.Tables[0].Rows.Count + " AccountActivities have been found.");

                    // An empty first table leaves the result as success, so Invoke still goes on
                    // to the later steps.
                    if (accountActivities.Tables[0].Rows.Count > 0)
                    {
                        if (!IsHalting)
                        {
                            result += LoadAccountsAndMeterReads(accountActivities);
                        }
                    }
                    else
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog, this,
                            "No qualifying Account/AccountActivities were found. Process is exiting...");
                    }
                }

            }
            catch (Exception exception)
            {
                result += new Result(typeof (CalculateBillTask), ResultCode.GenericHasException, ResultSeverity.Error,
                    exception);
            }

            return result;
        }

        /// <summary>
        /// Loads the qualifying accounts from the first activity table. Utility runs fetch unbilled
        /// meter readings first and pass them in; other runs pass null. LoadQualifiedAccounts fills
        /// failures and systemError by reference. These are reported to statistics and to the
        /// shared flag only when the load succeeded.
        /// </summary>
        private Result LoadAccountsAndMeterReads(DataSet accountActivities)
        {
            var result = Result.Success;
            var failures = 0;
            var systemError = false;

            if (Context.ClonedBillRun.RunType == BillRunType.Utility)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, Description,
                    "Utility Run -> Loading unbilled meter readings for batch of Accounts.");

                var unbilledMeterReadings = GetUnbilledMeterReadings(Context.ClonedBillRun);

                result += Accounts.LoadQualifiedAccounts(Context.ClonedBillRun, accountActivities.Tables[0],
                    unbilledMeterReadings, ref failures, ref systemError);
                // Empties the readings DataSet once LoadQualifiedAccounts has used it.
                unbilledMeterReadings.Tables.Clear();
            }
            else
            {
                result += Accounts.LoadQualifiedAccounts(Context.ClonedBillRun, accountActivities.Tables[0], null,
                    ref failures, ref systemError);
            }

            if (result.IsSuccess)
            {
                // HasSystemError is reached through the type and is shared. This code only ever
                // sets it to true.
                if (systemError) BillGenerationContext.HasSystemError = true;

                Context.Statistics.IncrementTotalAccountsConsidered(Accounts.EligibleAccounts.Count());
                Context.Statistics.IncrementBillsInException(failures);
            }

            return result;
        }

        /// <summary>
        /// Calculates bills account by account, passing the same start record for each. When
        /// ScheduleKey is above 1, a failure is counted, the shared system-error flag is set and
        /// the result is reset so the loop moves on. Otherwise the first failure stops the loop and
        /// the failed result is returned, and any exception always stops it. For example, with
        /// ScheduleKey 2 and two of ten accounts failing, the method returns success and adds 2
        /// bills in exception.
        /// </summary>
        private Result ProcessAccounts()
        {
            var result = Result.Success;

            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Calculating Bills for " + Accounts.Count + " accounts.");
            var currentRecord = Accounts.LastRecordStart;
            var billsInException = 0;
            foreach (var account in Accounts)
            {
                if (IsHalting) break;

                try
                {
                    result += account.Bills.ProcessBills(currentRecord);
                    if (result.HasFailed)
                    {
                        // Prorate-criteria failures are recorded as failed accounts on the list;
                        // any other failure is saved to the process log instead.
                        if (result.Code == ResultCode.ProrateCriteriaFailed)
                        {
                            Accounts.AddFailedAccount(account, result, Context.ClonedBillRun);
                        }
                        else
                        {
                            // Log in to Process_Log and LogProcessError table in Batch Manager DB
                            result += ProcessLog.Save(account.AccountKey, result, this, Context.ClonedBillRun.BillRunKey,
                                Context.User, UserExceptionProcessType.CalculateBills,
                                Context.ClonedBillRun.Schedule.ScheduleKey);
                        }

                        billsInException++;

                        if (Context.ClonedBillRun.Schedule.ScheduleKey > 1)
                        {
                            BillGenerationContext.HasSystemError = true;
                            // The reset is needed because result accumulates: without it, the next
                            // account's HasFailed check would see this failure again and treat
                            // that account as failed.
                            result = Result.Success;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {

                    // An exception is counted and logged like a failure but always ends the loop,
                    // whatever the schedule.
                    result += new Result(typeof (CalculateBillTask), ResultCode.GenericHasException, ResultSeverity.Error,
                        exception);
                    billsInException++;
                    // Log in to Process_Log and LogProcessError table in Batch Manager DB
                    result += ProcessLog.Save(account.AccountKey, result, this, Context.ClonedBillRun.BillRunKey,
                        Context.User, UserExceptionProcessType.CalculateBills,
                        Context.ClonedBillRun.Schedule.ScheduleKey);

                    break;
                }
            }

            // The exception count is added once, after the loop, including when the loop stopped
            // early.
            Context.Statistics.IncrementBillsInException(billsInException);
            return result;
        }

        /// <summary>
        /// Builds one DataSet of unbilled readings, with a table for each licensed service in the
        /// order Sewer, Storm, Water, and then always a StormWater table. Each table is copied
        /// because a DataTable that already belongs to one DataSet cannot be added to another. For
        /// example, with sewer and water licensed but not storm, the tables are Sewer, Water,
        /// StormWater.
        /// </summary>
        private DataSet GetUnbilledMeterReadings(IBillRun clonedBillRun)
        {
            var unbilledMeterReadings = new DataSet();

            if ((clonedBillRun).IsSewerLicensed)
            {
                unbilledMeterReadings.Tables.Add(
                    GetMeterReads(ServiceDefinitionAssetType.Sewer, clonedBillRun).Copy());
                // Sewer is the first table whenever it is added, so index 0 is right here. The
                // later logs read the last table because their index depends on which licenses
                // came before.
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    unbilledMeterReadings.Tables[0].Rows.Count + " Unbilled Sewer Meter Readings have been found.");
            }

            if ((clonedBillRun).IsStormLicensed)
            {
                unbilledMeterReadings.Tables.Add(
                    GetMeterReads(ServiceDefinitionAssetType.Storm, clonedBillRun).Copy());
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    unbilledMeterReadings.Tables[unbilledMeterReadings.Tables.Count - 1].Rows.Count +
                    " Unbilled Storm Meter Readings have been found.");
            }

            if ((clonedBillRun).IsWaterLicensed)
            {
                unbilledMeterReadings.Tables.Add(
                    GetMeterReads(ServiceDefinitionAssetType.Water, clonedBillRun).Copy());
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    unbilledMeterReadings.Tables[unbilledMeterReadings.Tables.Count - 1].Rows.Count +
                    " Unbilled Water Meter Readings have been found.");
            }

            unbilledMeterReadings.Tables.Add(GetStormWaterMeterReads(clonedBillRun).Copy());
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                unbilledMeterReadings.Tables[unbilledMeterReadings.Tables.Count - 1].Rows.Count +
                " Unbilled Storm Meter Readings have been found.");

            return unbilledMeterReadings;
        }

        /// <summary>
        /// Queries the unbilled readings for one asset type in this batch. It names the first table
        /// after the asset type, so the tables gathered in GetUnbilledMeterReadings have distinct
        /// names. Water readings are passed through ProcessWaterReadings before the table is
        /// returned.
        /// </summary>
        private DataTable GetMeterReads(ServiceDefinitionAssetType assetType, IBillRun clonedBillRun)
        {
            var meterReads = Context.AccountManager.GetUnbilledMeterReadingQuery(assetType, clonedBillRun,
                Accounts.LastRecordStart);
            meterReads.Tables[0].TableName = assetType.ToString();

            if (assetType == ServiceDefinitionAssetType.Water)
            {
                meterReads = ProcessWaterReadings(meterReads);
            }

            return meterReads.Tables[0];
        }

        /// <summary>
        /// Rewrites water readings in place. Only rows whose configuration parses to Positive are
        /// changed, and of those only Totalizer and Primary register uses; all other rows keep
        /// their values.
        /// </summary>
        private static DataSet ProcessWaterReadings(DataSet meterReadings)
        {
            if (meterReadings != null && meterReadings.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow drValue in meterReadings.Tables[0].Rows)
                {
                    var confType = typeof(Welririx.AssetManagement.Water.MeterRegisterConfig);
                    // CONFIGURATION is read as a single character, and that character's code is
                    // the number parsed into MeterRegisterConfig. A value that cannot be converted
                    // or parsed throws an exception.
                    int configurationCode = Convert.ToChar(drValue["CONFIGURATION"]);
                    if ((Welririx.AssetManagement.Water.MeterRegisterConfig)Enum.Parse(confType, configurationCode.ToString()) ==
                        Welririx.AssetManagement.Water.MeterRegisterConfig.Positive)
                    {
                        ServicePositionMeterRegUse meterRegisterUse =
                            (ServicePositionMeterRegUse)
                                Enum.Parse(typeof (ServicePositionMeterRegUse), drValue["METERREGISTERUSE"].ToString());
                        
                        switch (meterRegisterUse)
                        {
                            // The high-register values replace the low ones outright rather than
                            // being added to them.
                            case ServicePositionMeterRegUse.Totalizer: // Water Meter swap further consumption should be ignored in this case.
                                // Totalizer Meter will have max 1 record in the dataset
                                drValue["READING"] = drValue["HIGHREADING"];
                                drValue["BLUSAGE"] = drValue["HIGHBLUSAGE"];
                                drValue["BLUSAGECUBICFT"] = drValue["HIGHBLUSAGEINCUBICFEET"];
                                break;

                            // For example, READING 100, HIGHREADING 20, HIGHREGMULTIPLIER 10 and
                            // LOWREGMULTIPLIER 1 give 100 + 20*10/1 = 300. The product is a
                            // double, so the division is not integer division. BLUSAGECUBICFT adds
                            // the high cubic-feet usage without any multipliers.
                            case ServicePositionMeterRegUse.Primary:
                                // Adjust Consumption based on Low Multiplier only
                                drValue["READING"] = Core.Converter.CastToDouble(drValue["READING"]) +
                                                     Core.Converter.CastToDouble(drValue["HIGHREADING"])*
                                                     Core.Converter.CastToInt(drValue["HIGHREGMULTIPLIER"])/
                                                     Core.Converter.CastToInt(drValue["LOWREGMULTIPLIER"]);
                                drValue["BLUSAGE"] = Core.Converter.CastToDouble(drValue["BLUSAGE"]) +
                                                     Core.Converter.CastToDouble(drValue["HIGHBLUSAGE"])*
                                                     Core.Converter.CastToInt(drValue["HIGHREGMULTIPLIER"])/
                                                     Core.Converter.CastToInt(drValue["LOWREGMULTIPLIER"]);
                                drValue["BLUSAGECUBICFT"] = Core.Converter.CastToDouble(drValue["BLUSAGECUBICFT"]) +
                                                            Core.Converter.CastToDouble(
                                                                drValue["HIGHBLUSAGEINCUBICFEET"]);
                                break;
                        }
                    }
                }

                // AcceptChanges marks the edited rows as unchanged, so the adjusted values look
                // like loaded data to later consumers.
                meterReadings.Tables[0].AcceptChanges();
            }

            return meterReadings;
        }

        /// <summary>
        /// Works like GetMeterReads but uses the storm-water query, names the table StormWater and
        /// makes no reading adjustments.
        /// </summary>
        private DataTable GetStormWaterMeterReads(IBillRun clonedBillRun)
        {
            var returnVal = Result.Success;
            var meterReads = Context.AccountManager.GetStormWaterUnbilledReadingQuery(clonedBillRun, Accounts.LastRecordStart);
            if (returnVal.IsSuccess)
            {
                meterReads.Tables[0].TableName = ServiceDefinitionAssetType.StormWater.ToString();
            }

            return meterReads.Tables[0];
        }

        #endregion
    }
}
