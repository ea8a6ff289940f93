/*
 * Holds one bill type's direct-debit settings as read by
 * DDRBillTypeSetupCollection.LoadDDBillTypeSetup: the extract-amount criteria, a maximum amount
 * and two yes/no switches. Values are kept as the loader assigns them, except that the criteria
 * text is upper-cased when it is assigned.
 */
using System;

using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

using Welririx.Billing.BillingCommon;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillTypeSetup
    {
        #region Private Members

        private string m_USEREXCEPTION_Moniker = "Welririx.Core.BatchProcessing.UserException";
        private string m_BATCHPROCESSEXCEPTIONCollection_Moniker = "Welririx.Core.BatchProcessing.BatchProcessExceptionCollection";

        private DDRProcessHelper m_objDDRHelper = null;
        private IUserException m_objUserException = null;
        private IBatchProcessExceptionCollection m_objBatchProcessExceptionCollection = null;
        private int m_nBillTypeKey;
        /// <summary>
        /// Has no initializer, so a bill type whose maximum-amount column is null keeps 0 here.
        /// </summary>
        private decimal m_dMaximumAmount;
        private string m_sExtractAmountCriteria;
        /// <summary>
        /// Both switches start as false. The loader sets one true only when its column reads Y in
        /// either case.
        /// </summary>
        private bool m_bCombineBillAmountOfSameAccount;
        private bool m_bRefreshExtractAmount;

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

        public string ExtractAmountCriteria
        {
            get
            {
                return m_sExtractAmountCriteria;
            }
            set
            {
                // Upper-casing on assignment lets comparisons against this value use upper-case
                // literals. Assigning null throws NullReferenceException from ToUpper.
                m_sExtractAmountCriteria = value.ToUpper();
            }
        }

        public bool IsCombineBillAmountOfSameAccount
        {
            get
            {
                return m_bCombineBillAmountOfSameAccount;
            }
            set
            {
                m_bCombineBillAmountOfSameAccount = value;
            }
        }

        public bool IsRefreshExtractAmount
        {
            get
            {
                return m_bRefreshExtractAmount;
            }
            set
            {
                m_bRefreshExtractAmount = value;
            }
        }

        public decimal MaximumAmount
        {
            get
            {
                return m_dMaximumAmount;
            }
            set
            {
                m_dMaximumAmount = value;
            }
        }


        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// The loader sets the key here and again through the property. The collection keys each
        /// entry by it, so it must not change after Add.
        /// </summary>
        public DDRBillTypeSetup(int p_nBillTypeKey)
        {
            m_nBillTypeKey = p_nBillTypeKey;
            m_objDDRHelper = new DDRProcessHelper("DDBillTypeSetup");
        }

        #endregion

    }
}
