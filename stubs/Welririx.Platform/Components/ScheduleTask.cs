// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Text.Json;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// The scheduler's task of a schedule (CORE_BATCHPROCESSING.SCHEDULETASK): its condition is
    /// kept as JSON text; SetCondition holds a new one until Update stores it.
    /// </summary>
    public class ScheduleTask : Component, ITask
    {
        private object _condition;

        public ScheduleTask(IAccessUser user, int scheduleKey) : base(user)
        {
            ScheduleKey = scheduleKey;
        }

        public int ScheduleKey { get; private set; }

        public T GetCondition<T>() where T : new()
        {
            if (_condition is T held)
                return held;
            var text = Converter.CastToString(Scalar("SELECT CONDITIONDATA FROM CORE_BATCHPROCESSING.SCHEDULETASK WHERE SCHEDULEKEY = @Key", P("Key", ScheduleKey)));
            return text.Length == 0 ? new T() : JsonSerializer.Deserialize<T>(text);
        }

        public void SetCondition<T>(T condition)
        {
            _condition = condition;
        }

        public Result Update()
        {
            try
            {
                Execute("INSERT INTO CORE_BATCHPROCESSING.SCHEDULETASK (SCHEDULEKEY, BATCHFLAGS, CONDITIONDATA) VALUES (@Key, @Flags, @Data) " +
                    "ON DUPLICATE KEY UPDATE BATCHFLAGS = @Flags, CONDITIONDATA = @Data",
                    P("Key", ScheduleKey), P("Flags", (long)BatchFlags), P("Data", _condition == null ? null : JsonSerializer.Serialize(_condition, _condition.GetType())));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Task of schedule " + ScheduleKey + " not updated", e);
            }
        }
    }
}
