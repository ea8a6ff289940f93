// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Scheduling
{
    /// <summary>The schedule a process run belongs to.</summary>
    public class Schedule
    {
        public int ScheduleKey { get; set; }

        /// <summary>The scheduler's task of the schedule (its condition holds the run's progress).</summary>
        public Welririx.Core.BatchManager.ITask Task { get; set; }
    }
}
