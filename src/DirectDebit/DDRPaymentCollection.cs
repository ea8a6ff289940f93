/*
 * Collects direct debit payments, keeping all of them in a list and indexing them by account key.
 */
using Welririx.Billing.BatchProcesses;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRPaymentCollection : DDRCollection<DDRPayment>
    {
        private DDRProcessHelper m_objDDRHelper;

        public DDRPaymentCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRPaymentCollection");
        }

        public override void Add(DDRPayment p_objPayment)
        {
            BaseList.Add(p_objPayment);

            // Only the first payment per account is indexed: two payments for account 42 both go
            // in the list, but key "42" maps to the first.
            if (!DictionaryObject.ContainsKey(p_objPayment.AccountKey.ToString()))
            {                         
                DictionaryObject.Add(p_objPayment.AccountKey.ToString(), p_objPayment);
            }
        }

    }
}
