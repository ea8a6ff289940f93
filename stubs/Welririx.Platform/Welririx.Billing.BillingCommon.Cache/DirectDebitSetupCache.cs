// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.AccessControl;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>Extract dates of direct-debit bills.</summary>
    public class DirectDebitSetupCache
    {
        /// <summary>The extract date: the given number of days before the due date.</summary>
        public DateTime CalculateExtractDate(IAccessUser user, DateTime billingPeriodFrom, DateTime dueDate, int offsetDays)
        {
            return dueDate.AddDays(-offsetDays);
        }

        /// <summary>The extract date: the given number of days before the due date.</summary>
        public DateTime CalculateExtractDate(DateTime dueDate, int accountKey, int offsetDays)
        {
            return dueDate.AddDays(-offsetDays);
        }

        public void LoadDirectDebitSetupCycleDays(IAccessUser user, DateTime billingPeriodFrom, DateTime billingPeriodTo)
        {
        }
    }
}
