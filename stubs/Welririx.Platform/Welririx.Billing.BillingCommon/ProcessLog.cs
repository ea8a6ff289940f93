// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// The process log: Publish writes a line to the console; Save stores a user-exception row
    /// (CORE_BATCHPROCESSING.USEREXCEPTION) for the run.
    /// </summary>
    public static class ProcessLog
    {
        public const string BillRunLog = "BillRun";
        public const string BillingLog = "Billing";
        public const string BulkInsertLog = "BulkInsert";

        private static readonly object Sync = new object();

        public static void Publish(object source, string message)
        {
            lock (Sync)
            {
                Console.WriteLine("{0:HH:mm:ss} {1}: {2}", DateTime.Now, SourceName(source), message);
            }
        }

        public static void Publish(string logName, object source, string message)
        {
            Publish(source, message);
        }

        public static Result Save(int key, Result result, object source, int processKey, IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            try
            {
                Publish(source, "exception saved for " + key + ": " + result);
                user.GetProvider().Execute(
                    "INSERT INTO CORE_BATCHPROCESSING.USEREXCEPTION (ACCOUNTKEY, RUNKEY, SCHEDULEKEY, PROCESSTYPE, SOURCE, SEVERITY, ERRORCODE, DESCRIPTION, ADDBY, ADDDTTM) " +
                    "VALUES (@AccountKey, @RunKey, @ScheduleKey, @ProcessType, @Source, @Severity, @ErrorCode, @Description, @AddBy, @AddDateTime)",
                    new[]
                    {
                        new DBParameter("AccountKey", key), new DBParameter("RunKey", processKey), new DBParameter("ScheduleKey", scheduleKey),
                        new DBParameter("ProcessType", (int)processType), new DBParameter("Source", Truncate(SourceName(source), 200)),
                        new DBParameter("Severity", (int)(result == null ? ResultSeverity.Error : result.Severity)), new DBParameter("ErrorCode", result == null ? 0 : result.Code),
                        new DBParameter("Description", Truncate(result == null ? "" : result.Description, 2000)), new DBParameter("AddBy", user.UserName),
                        new DBParameter("AddDateTime", DateTime.Now)
                    });
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(null, 1, ResultSeverity.Error, "ProcessLog.Save", e);
            }
        }

        /// <summary>Stores an exception message for the key under the object's name.</summary>
        public static Result Save(int key, string message, string objectName, int processKey, IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            return Save(key, new Result(objectName, 0, ResultSeverity.Warning, message), objectName, processKey, user, processType, scheduleKey);
        }

        private static string SourceName(object source)
        {
            return source == null ? "" : source as string ?? source.GetType().Name;
        }

        private static string Truncate(string text, int length)
        {
            return text != null && text.Length > length ? text.Substring(0, length) : text;
        }
    }
}
