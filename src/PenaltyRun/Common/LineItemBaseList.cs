/*
 * Declares the load, calculate, save and penalty and interest total operations that a bill's line
 * item collection must provide; LineItemList implements them.
 */
using Welririx.Core;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public abstract class LineItemBaseList : List<LineItemBase>
    {
        #region Methods

        public abstract Result Load(DataRowCollection lineItems, Bill bill);

        public abstract Result Calculate();

        public abstract Result Save();

        public abstract decimal CalculatePenaltyAmount();

        public abstract decimal CalculateInterestAmount();

        #endregion Methods
    }
}
