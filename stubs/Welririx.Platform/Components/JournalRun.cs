// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Scheduling;

namespace Welririx.Platform.Components
{
    public class JournalRun : Component, IJournalRun
    {
        public JournalRun(IAccessUser user) : base(user)
        {
            Schedule = new Schedule();
        }

        public int JournalRunKey { get; set; }
        public Schedule Schedule { get; private set; }
        public int CommitNumber { get; private set; }
        public DateTime InitiatedDateTime { get; private set; }
        public DateTime StartOfRunDateTime { get; private set; }
        public DateTime EndOfRunDateTime { get; set; }
        public bool ProcessedWithException { get; set; }
        public int NumberOfATProcessed { get; set; }
        public int NumberOfDTProcessed { get; set; }
        public string IsProcessing { get; set; }
        public double AverageTransactionsPerMinute { get; set; }

        public Result Load()
        {
            var row = QueryRow("SELECT * FROM BILLING.JOURNALRUN WHERE JOURNALRUNKEY = @Key", P("Key", JournalRunKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Journal run " + JournalRunKey + " does not exist");
            Schedule.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            CommitNumber = Converter.CastToInt(row["COMMITNUMBER"]);
            InitiatedDateTime = Converter.CastToDateTime(row["INITIATEDDTTM"]);
            StartOfRunDateTime = Converter.CastToDateTime(row["STARTDTTM"]);
            EndOfRunDateTime = Converter.CastToDateTime(row["ENDDTTM"]);
            ProcessedWithException = Converter.StringToBoolean(row["PROCESSEDWITHEXCEPTION"]);
            NumberOfATProcessed = Converter.CastToInt(row["NUMATPROCESSED"]);
            NumberOfDTProcessed = Converter.CastToInt(row["NUMDTPROCESSED"]);
            IsProcessing = Converter.CastToString(row["ISPROCESSING"]);
            AverageTransactionsPerMinute = Converter.CastToDouble(row["AVGTRANPERMIN"]);
            return Result.Success;
        }

        public Result Update()
        {
            Execute("UPDATE BILLING.JOURNALRUN SET ENDDTTM = @End, PROCESSEDWITHEXCEPTION = @Exception, NUMATPROCESSED = @AT, NUMDTPROCESSED = @DT, " +
                    "ISPROCESSING = @Processing, AVGTRANPERMIN = @Average WHERE JOURNALRUNKEY = @Key",
                P("End", EndOfRunDateTime), P("Exception", ProcessedWithException ? "Y" : "N"), P("AT", NumberOfATProcessed), P("DT", NumberOfDTProcessed),
                P("Processing", IsProcessing), P("Average", AverageTransactionsPerMinute), P("Key", JournalRunKey));
            return Result.Success;
        }

        public IJournalRun CloneJournalRun(IAccessUser user)
        {
            var clone = (JournalRun)MemberwiseClone();
            clone.UserInfo = user;
            clone.Schedule = new Schedule { ScheduleKey = Schedule.ScheduleKey };
            return clone;
        }
    }
}
