/*
 * Groups one extract date's work in a direct-debit run: the bank accounts to debit, the payment
 * batch built for that date, and bill and amount totals with an exception state. Setting
 * ExtractDate also writes the date into the payment batch, so the two stay equal as long as the
 * date changes only through this property. DDRExtractDateCollection keys each instance by the
 * short date string of ExtractDate. The date therefore has to be set before the instance is added.
 */
using System;

using Welririx.Core.Business;
using Welririx.Core.AccessControl;

using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRExtractDate
    {
        #region Private Members

        DDRProcessHelper m_objDDRHelper = null;
        DDRProcessDataBase m_objDDRProcessData = null;
        /// <summary>
        /// Starts at NullDefault.DateTimeDefault. The constructor does not copy this into the
        /// payment batch, so the batch gets a date only once the setter runs.
        /// </summary>
        DateTime m_dtExtractDate = NullDefault.DateTimeDefault;
        int m_nEDBillsCount = NullDefault.IntDefault;
        int m_nEDBillsDebited = NullDefault.IntDefault;
        decimal m_dEDDebitAmount = NullDefault.DecimalDefault;
        DDRExceptionType m_enEDException;
        DDRBankAccountCollection m_objEDBankAccounts = null;
        DDRPaymentBatch m_objEDPaymentBatch = null;

        #endregion

        #region Public Properties

        public DDRBankAccountCollection EDBankAccounts
        {
            get
            {
                return m_objEDBankAccounts;
            }
        }

        public DDRExceptionType EDException
        {
            get
            {
                return m_enEDException;
            }
            set
            {
                m_enEDException = value;
            }
        }

        public DateTime ExtractDate
        {
            get
            {
                return m_dtExtractDate;
            }
            set
            {
                m_dtExtractDate = value;
                // Keeps the payment batch's date in step with this one.
                m_objEDPaymentBatch.ExtractDate = value;
            }
        }

        public int EDBillsDebited
        {
            get
            {
                return m_nEDBillsDebited;
            }
            set
            {
                m_nEDBillsDebited = value;
            }
        }

        /// <summary>
        /// Read-only, so the same batch instance is used for the whole life of this object.
        /// </summary>
        public DDRPaymentBatch EDPaymentBatch
        {
            get
            {
                return m_objEDPaymentBatch;
            }
        }
        public int EDBillsCount
        {
            get
            {
                return m_nEDBillsCount;
            }
            set
            {
                m_nEDBillsCount = value;
            }
        }

        public decimal EDDebitAmount
        {
            get
            {
                return m_dEDDebitAmount;
            }
            set
            {
                m_dEDDebitAmount = value;
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Each extract date gets its own empty bank-account collection and a new payment batch.
        /// </summary>
        public DDRExtractDate(DDRProcessDataBase p_objDDRBaseProcessData)
        {
            m_objDDRHelper = new DDRProcessHelper("DDRExtractDate");

            m_objDDRProcessData = p_objDDRBaseProcessData;
            m_objEDBankAccounts = new DDRBankAccountCollection();
            m_objEDPaymentBatch = new DDRPaymentBatch();
        }

        /// <summary>
        /// The finalizer drops its reference to the bank account collection, which callers may
        /// still hold through EDBankAccounts.
        /// </summary>
        ~DDRExtractDate()
        {

            m_objDDRProcessData = null;
            if (m_objEDBankAccounts != null)
                m_objEDBankAccounts = null;
            m_objEDPaymentBatch = null;
        }

        #endregion
    }
}
