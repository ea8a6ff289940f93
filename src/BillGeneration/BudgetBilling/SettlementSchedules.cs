using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    /// <summary>
    /// The planned settlement schedules for a given bill run. This is so that the bill for that bill run will reflect the appropriate settlement line item.  
    /// </summary>
    public sealed class SettlementSchedules : List<SettlementSchedule>
    {
        /// <summary>
        /// Gets the bill type key.
        /// </summary>
        /// <value>
        /// The bill type key.
        /// </value>
        public int BillTypeKey { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettlementSchedules" /> class.
        /// </summary>
        public SettlementSchedules()
        {
        }

        /// <summary>
        /// Initializes the schedules.
        /// </summary>
        /// <param name="billTypeKey">The bill type key.</param>
        /// <param name="settlementSchedulesTable">The settlement schedules table.</param>
        public void InitializeSchedules(int billTypeKey, DataTable settlementSchedulesTable)
        {
            // Schedules are appended, not replaced, so calling this twice keeps the earlier
            // schedules and only the bill type key is overwritten.
            BillTypeKey = billTypeKey;
            foreach (DataRow settlementRow in settlementSchedulesTable.Rows)
            {
                this.Add(new SettlementSchedule(settlementRow));
            }
        }

        /// <summary>
        /// Processes the specified <see cref="Bill"/>.
        /// </summary>
        /// <param name="bill">The bill.</param>
        /// <returns></returns>
        public Result Process(Bill bill)
        {
            Result result = Result.Success;
            // Each schedule checks the bill itself, so a schedule already on the bill is skipped
            // while the others are still added.
            foreach (SettlementSchedule activity in this)
            {
                // A failing schedule does not stop the loop; its result is combined and the
                // remaining schedules are still processed.
                result += activity.Process(bill);
            }
            return result;
        }

        /// <summary>
        /// Gets the total of the settlement amounts.
        /// </summary>
        /// <returns></returns>
        public decimal GetSettlementAmount()
        {
            // This sums every schedule in the list, including ones already processed; an empty
            // list gives 0, and amounts 50.00 and -20.00 give 30.00.
            return this.Sum(schedule => schedule.SettlementAmount);
        }

        /// <summary>
        /// Gets a value indicating whether this list has future settlement schedules.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has future settlement schedules; otherwise, <c>false</c>.
        /// </value>
        public bool HasFutureSettlementSchedules
        {
            get
            {
                // This is true as soon as one schedule reports a later schedule, and false for an
                // empty list.
                return this.Count(schedule => schedule.HasFutureSettlementSchedule) > 0;
            }
        }
    }
}
