/*
 * Represents one billing account under a bill type, holding its key and an untyped list of
 * payments that starts empty. Payments has no setter, so callers add to the list the constructor
 * created. The owning collection's PaymentsCount reads the Count of that list.
 */
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillingAccount
    {
        #region Members

        DDRProcessHelper m_objDDRHelper = null;
        DDRProcessDataBase m_objDDRProcessData = null;
        int m_nAccountKey = NullDefault.IntDefault;
        /// <summary>
        /// Non-generic, so items are stored as object and must be cast when read back.
        /// </summary>
        System.Collections.ArrayList m_objPayments = null;
        #endregion

        #region Public Properties

        public int AccountKey
        {
            get
            {
                return m_nAccountKey;
            }

            set
            {
                m_nAccountKey = value;
            }
        }

        public System.Collections.ArrayList Payments
        {
            get
            {
                return m_objPayments;
            }
        }

        #endregion

        public DDRBillingAccount(DDRProcessDataBase p_objDDRBaseProcessData)
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBillingAccount");
            m_objPayments = new System.Collections.ArrayList();
            m_objDDRProcessData = p_objDDRBaseProcessData;
        }

        ~DDRBillingAccount()
        {
            if (m_objPayments != null)
            {
                m_objPayments = null;
            }
        }
    }
}
