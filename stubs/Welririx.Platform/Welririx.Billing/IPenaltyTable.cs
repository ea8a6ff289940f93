// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>A penalty table (BILLING.PENALTYTABLE) and its details.</summary>
    public interface IPenaltyTable
    {
        int PenaltyTableKey { get; }

        /// <summary>
        /// Works out the penalty and interest of a batch process's line item on the run date:
        /// adds a penalty detail with its charges to the line item, and moves its penalty date on.
        /// </summary>
        Result ProcessPenaltyTable(DateTime runDate, IAccount account, object lineItem);
    }
}
