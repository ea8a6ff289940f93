/*
 * Holds a run's bill types, keyed by the text of BillTypeKey, and totals the payments held under
 * them.
 */
using Welririx.Core.Business;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillTypeCollection : DDRCollection<DDRBillType>
    {
        private DDRProcessHelper m_objDDRHelper = null;
        public DDRBillTypeCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBillTypeCollection");
        }

        public override void Add(DDRBillType p_objBillType)
        {
            this.BaseList.Add(p_objBillType);
            this.DictionaryObject.Add(p_objBillType.BillTypeKey.ToString(), p_objBillType);
        }

        /// <summary>
        /// Starting from NullDefault.IntDefault, adds each bill type's
        /// BTBillingAccounts.PaymentsCount. That value is itself the sum of Payments.Count over the
        /// accounts of that bill type.
        /// </summary>
        public int PaymentsCount
        {
            get
            {
                int count = NullDefault.IntDefault;
                for (int i = 0, t = BaseList.Count; i < t; i++)
                {
                    DDRBillType batchBt = BaseList[i];
                    count += batchBt.BTBillingAccounts.PaymentsCount;
                }

                return count;
            }
        }
    }
}
