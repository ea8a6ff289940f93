/*
 * Holds one bill type's billing accounts, keyed by the text of AccountKey. It also records each
 * account key in the run-wide process data, so that accounts can be counted across bill types.
 */
using System;
using Welririx.Core.Business;

using Welririx.Billing.BillingCommon;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillingAccountCollection : DDRCollection<DDRBillingAccount>
    {
        private DDRProcessHelper m_objDDRHelper = null;
        private DDRProcessDataBase m_objDDRProcessData = null;

        public DDRBillingAccountCollection(DDRProcessDataBase p_objDDRBaseProcessData)
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBillingAccountCollection");
            m_objDDRProcessData = p_objDDRBaseProcessData;
        }

        public override void Add(DDRBillingAccount p_objBillingAccount)
        {
            this.BaseList.Add(p_objBillingAccount);
            this.DictionaryObject.Add(p_objBillingAccount.AccountKey.ToString(), p_objBillingAccount);
            // Records a key only the first time it is seen in the run. An account already added
            // under another bill type is already in DDRunAccounts, so DDRunAccountsCount counts
            // distinct accounts. This step needs non-null process data, and it does not run when
            // the dictionary add throws on a duplicate key.
            if (!m_objDDRProcessData.DDRunAccounts.Contains(p_objBillingAccount.AccountKey))
            {
                m_objDDRProcessData.DDRunAccounts.Add(p_objBillingAccount.AccountKey);
                m_objDDRProcessData.DDRunAccountsCount++;
            }
        }

        public int PaymentsCount
        {
            get
            {
                int count = NullDefault.IntDefault;
                for (int i = 0, t = BaseList.Count; i < t; i++)
                {
                    DDRBillingAccount batchAcct = BaseList[i];
                    count += batchAcct.Payments.Count;
                }

                return count;
            }
        }
    }
}
