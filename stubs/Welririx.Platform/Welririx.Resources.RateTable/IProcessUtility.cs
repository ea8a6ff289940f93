// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Resources.RateTable
{
    /// <summary>The data a rate-table calculation works on.</summary>
    public interface IProcessUtility : IProcessBase
    {
        IAccessUser User { get; }
        IAccount Account { get; set; }
        IAccountService AccountService { get; set; }
        double BenchMarkedUsage { get; set; }
        IServiceDatesForBillType BillTypeServiceDates { get; set; }
        int BillingPeriodDays { get; set; }
        DateTime BillingPeriodFrom { get; set; }
        DateTime BillingPeriodTo { get; set; }
        int DaysBetweenReads { get; set; }
        object FormulaComponent { get; set; }
        ArrayList MeterSizes { get; set; }
        bool NegConsumption { get; set; }
        int NumberServiceDays { get; set; }
        double RangeBasedUnits { get; set; }
        IRateChangeHandler RateChangeHandler { get; set; }
        double ServiceConsumptionPercentage { get; set; }
        double TotalBillableUsage { get; set; }
        Hashtable WasteTypes { get; }
    }
}
