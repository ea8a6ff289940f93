/*
 * Groups the billing accounts that belong to one bill type within a run. The process data given to
 * the constructor is passed on to the billing-account collection. As a result, every account added
 * under this bill type is also recorded in the run-wide account registry kept in that data.
 */
using Welririx.Billing.BillingCommon;

using Welririx.Core.Business;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillType
    {
        #region Members

        DDRProcessHelper m_objDDRHelper = null;
        DDRProcessDataBase m_objDDRProcessData = null;
        int m_nBillTypeKey = NullDefault.IntDefault;
        DDRBillingAccountCollection m_objBTBillingAccounts = null;

        #endregion

        #region Public Properties

        public int BillTypeKey
        {
            get
            {
                return m_nBillTypeKey;
            }
            set
            {
                m_nBillTypeKey = value;
            }
        }

        /// <summary>
        /// Read-only, so accounts are added to the collection the constructor created.
        /// </summary>
        public DDRBillingAccountCollection BTBillingAccounts
        {
            get
            {
                return m_objBTBillingAccounts;
            }
        }

        #endregion

        public DDRBillType(DDRProcessDataBase p_objDDRProcessData)
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBillType");
            m_objDDRProcessData = p_objDDRProcessData;
            m_objBTBillingAccounts = new DDRBillingAccountCollection(m_objDDRProcessData);
        }

        ~DDRBillType()
        {
            if (m_objBTBillingAccounts != null)
            {
                m_objBTBillingAccounts = null;
            }
        }

    }

}
