/*
 * Holds the bill run, bill and account service currently being processed and exposes the bill
 * through IBill. SetCurrentBillContext must be called first; until then CurrentBill returns null.
 */
using System;

using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using Welririx.Core.Business;

using Welririx.Billing.BatchProcesses.BillGeneration.LineItems;

namespace Welririx.Billing
{
    #region Bill Run

    public class BillRunContext : IBillRunContext
    {
        #region Properties

        private Bill _bill { get; set; }

        public IAccountServiceCollection ProcessedServices { get; set; }

        public IAccountService CurrentService { get; set; }

        public IBill CurrentBill
        {
            get { return this.GetCurrentBill(); }
        }

        public IBillRun BillRunInProcess { get; set; }

        #endregion

        #region Constructor

        public BillRunContext()
        {
            ProcessedServices = ServerApplication.NewComponent<IAccountServiceCollection>();
        }

        #endregion

        #region Methods

        public void SetCurrentBillContext(IBillRun billRun, Bill bill)
        {
            BillRunInProcess = billRun;
            _bill = bill;
        }

        public IBill GetCurrentBill()
        {
            IBill bill = null;

            if (null != _bill)
            {
                bill = (IBill)Convert.ChangeType(_bill, typeof(IBill));

                // Line items are copied across only while the interface list is empty and
                // LineItemList is not, so once copied, later additions to LineItemList are not
                // mirrored.
                if (0 == bill.LineItems.Count && 0 < _bill.LineItemList.Count)
                {
                    foreach (BaseLineItem li in _bill.LineItemList)
                    {
                        ILineItem billrunLineItem = (ILineItem)Convert.ChangeType(li, typeof(ILineItem));

                        bill.LineItems.Add(billrunLineItem);
                    }
                }
            }

            return bill;
        }

        #endregion
    }

    #endregion

}
