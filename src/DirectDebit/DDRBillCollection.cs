/*
 * Keeps a run's bills in list order and by the text of BillKey, and counts the bills that were
 * debited without an exception.
 */
using System;

using Welririx.Core.Business;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillCollection : DDRCollection<DDRBill>
    {
        private DDRProcessHelper m_objDDRHelper = null;
        public DDRBillCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBillCollection");
        }

        public override void Add(DDRBill p_objBill)
        {
            this.BaseList.Add(p_objBill);
            this.DictionaryObject.Add(p_objBill.BillKey.ToString(), p_objBill);
        }

        /// <summary>
        /// Scans the list, not the key lookup. Starting from NullDefault.IntDefault, it adds one
        /// for each bill whose Exception is DDRExceptionType.None.
        /// </summary>
        public int DebitedCount
        {
            get
            {
                int count = NullDefault.IntDefault;
                for (int i = 0, t = BaseList.Count; i < t; i++)
                {
                    DDRBill bill = BaseList[i];
                    if (bill.Exception == DDRExceptionType.None) count++;
                }

                return count;
            }
        }
    }
}
