// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A bill type of a delinquency setup.</summary>
    public class DelinquencySetupBillType : IDelinquencySetupBillType
    {
        public DelinquencySetupBillType(IBillType billType)
        {
            BillType = billType;
        }

        public IBillType BillType { get; private set; }
    }
}
