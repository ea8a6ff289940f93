// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources.RateTable;

namespace Welririx.Billing
{
    /// <summary>A service of an account (BILLING.ACCOUNTSERVICE).</summary>
    public interface IAccountService : IComponent
    {
        int AccountServiceKey { get; set; }
        IAccount Account { get; set; }
        IAccountServiceTWFieldCollection AccountTWFields { get; }
        CalculationContext CalculationContext { get; set; }
        DataTable ConsumptionData { get; set; }
        IServiceOptions ServiceOptions { get; }
        DateTime StopDateTime { get; }
        double TotalBillableUsage { get; set; }
    }
}
