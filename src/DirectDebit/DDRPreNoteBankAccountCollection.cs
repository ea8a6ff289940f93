/*
 * Collects pre-note bank accounts in a list and indexes each by its bank account key string.
 */
using Welririx.Billing.BatchProcesses;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRPreNoteBankAccountCollection : DDRCollection<DDRPreNoteBankAccount>
    {
        private DDRProcessHelper m_objDDRHelper;

        public DDRPreNoteBankAccountCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRPreNoteBankAccountCollection");
        }

        public override void Add(DDRPreNoteBankAccount p_objBankAccount)
        {
            BaseList.Add(p_objBankAccount);
            // Unlike the payment collection there is no ContainsKey check, and the item is already
            // in the list before the dictionary add runs.
            DictionaryObject.Add(p_objBankAccount.BankAccountKey.ToString(), p_objBankAccount);
        }

    }
}
