// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Resources.RateTable
{
    /// <summary>The data of the account service being rated, handed to the rate-table calculations.</summary>
    public class ProcessUtility : IProcessUtility
    {
        public ProcessUtility(IAccessUser user)
        {
            UserInfo = user;
            WasteTypes = new Hashtable();
            MeterSizes = new ArrayList();
        }

        public IAccessUser UserInfo { get; private set; }
        public IAccessUser User { get { return UserInfo; } }
        public IAccount Account { get; set; }
        public IAccountService AccountService { get; set; }
        public double BenchMarkedUsage { get; set; }
        public IServiceDatesForBillType BillTypeServiceDates { get; set; }
        public int BillingPeriodDays { get; set; }
        public DateTime BillingPeriodFrom { get; set; }
        public DateTime BillingPeriodTo { get; set; }
        public int DaysBetweenReads { get; set; }
        public object FormulaComponent { get; set; }
        public ArrayList MeterSizes { get; set; }
        public bool NegConsumption { get; set; }
        public int NumberServiceDays { get; set; }
        public double RangeBasedUnits { get; set; }
        public IRateChangeHandler RateChangeHandler { get; set; }
        public double ServiceConsumptionPercentage { get; set; }
        public double TotalBillableUsage { get; set; }
        public Hashtable WasteTypes { get; private set; }

        public DateTime EffectivePeriodBegin { get { return BillingPeriodFrom; } }
        public DateTime EffectivePeriodEnd { get { return BillingPeriodTo; } }

        /// <summary>The rates are compared over the billing period.</summary>
        public void GetRateUsageComparisonDays(out DateTime ratePeriodStart, out DateTime ratePeriodEnd)
        {
            ratePeriodStart = BillingPeriodFrom;
            ratePeriodEnd = BillingPeriodTo;
        }
    }
}
