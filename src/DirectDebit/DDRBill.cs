/*
 * Carries one bill through a direct-debit run: its keys, dates, total, unpaid and principal
 * amounts, the amount to debit, an optional donation and any exception recorded against it. Each
 * property is a plain getter and setter over a field, with no checks and no derived values, so the
 * object holds exactly what the loading and processing code assign. DDRBillCollection indexes
 * bills by the text of BillKey and counts a bill as debited while its Exception is
 * DDRExceptionType.None.
 */
using System;

using Welririx.Core;
using Welririx.Core.Business;

using Welririx.Billing.BillingCommon;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBill
    {
        #region Private Members

        DDRProcessHelper m_objDDRHelper = null;
        int m_nBillKey = NullDefault.IntDefault;
        int m_nAccountKey = NullDefault.IntDefault;
        decimal m_dBillAmount = NullDefault.DecimalDefault;
        int m_nBillTypeKey = NullDefault.IntDefault;
        decimal m_dBillUnpaidAmount = NullDefault.DecimalDefault;
        /// <summary>
        /// The principal totals sit beside BillAmount and BillUnpaidAmount, and nothing here checks
        /// that one stays within another.
        /// </summary>
        decimal m_dBillPrincipalTotalAmount = NullDefault.DecimalDefault;
        decimal m_dBillPrincipalUnpaidAmount = NullDefault.DecimalDefault;
        /// <summary>
        /// Nothing here derives this from the bill or unpaid amounts, so the amount to debit must
        /// be assigned on its own.
        /// </summary>
        decimal m_dBillDebitAmount = NullDefault.DecimalDefault;
        /// <summary>
        /// The exception message, insert-query text, flag and enum are independent fields. Setting
        /// Exception does not change IsException or ExceptionMessage, so code that marks a bill has
        /// to set each field that later steps read.
        /// </summary>
        string m_sExceptionMessage = NullDefault.StringDefault;
        string m_sExceptionInsertQuery = NullDefault.StringDefault;
        bool m_bIsException = NullDefault.BoolDefault;
        DDRExceptionType m_enBillException;
        string m_sAccountNumber = NullDefault.StringDefault;
        string m_sBillType = NullDefault.StringDefault;
        /// <summary>
        /// These DateTime fields have no initializer, so an unassigned date reads as
        /// DateTime.MinValue.
        /// </summary>
        DateTime m_dBillDueDate;
        DateTime m_dBillExtractDate;
        DateTime m_dBillDate;
        /// <summary>
        /// The donation flag and amount are stored apart. Assigning an amount does not turn
        /// IsDonationIncluded on, and clearing the flag leaves the amount in place.
        /// </summary>
        bool includeDonation = NullDefault.BoolDefault;
        decimal donationAmount = NullDefault.DecimalDefault;
        #endregion

        #region Public Properties

        public bool IsDonationIncluded
        {
            get
            {
                return includeDonation;
            }
            set
            {
                includeDonation = value;
            }
        }

        public decimal DonationAmount
        {
            get
            {
                return donationAmount;
            }
            set
            {
                donationAmount = value;
            }
        }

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

        public string AccountNumber
        {
            get
            {
                return m_sAccountNumber;
            }
            set
            {
                m_sAccountNumber = value;
            }
        }

        public decimal BillAmount
        {
            get
            {
                return m_dBillAmount;
            }
            set
            {
                m_dBillAmount = value;
            }
        }

        /// <summary>
        /// DDRBillCollection.DebitedCount reads this and counts the bill only while it equals
        /// DDRExceptionType.None.
        /// </summary>
        public DDRExceptionType Exception
        {
            get
            {
                return m_enBillException;
            }
            set
            {
                m_enBillException = value;
            }
        }

        /// <summary>
        /// Its text form is the key DDRBillCollection stores the bill under, so set it before the
        /// bill is added; changing it later does not re-key the entry.
        /// </summary>
        public int BillKey
        {
            get
            {
                return m_nBillKey;
            }
            set
            {
                m_nBillKey = value;
            }
        }

        public String BillType
        {
            get
            {
                return m_sBillType;
            }
            set
            {
                m_sBillType = value;
            }
        }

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

        public decimal BillUnpaidAmount
        {
            get
            {
                return m_dBillUnpaidAmount;
            }
            set
            {
                m_dBillUnpaidAmount = value;
            }
        }

        public decimal BillDebitAmount
        {
            get
            {
                return m_dBillDebitAmount;
            }
            set
            {
                m_dBillDebitAmount = value;
            }
        }

        public DateTime BillDueDate
        {
            get
            {
                return m_dBillDueDate;
            }
            set
            {
                m_dBillDueDate = value;
            }
        }

        public DateTime BillExtractDate
        {
            get
            {
                return m_dBillExtractDate;
            }
            set
            {
                m_dBillExtractDate = value;
            }
        }

        public DateTime BillDate
        {
            get
            {
                return m_dBillDate;
            }
            set
            {
                m_dBillDate = value;
            }
        }

        public decimal BillPrincipalTotalAmount
        {
            get
            {
                return m_dBillPrincipalTotalAmount;
            }
            set
            {
                m_dBillPrincipalTotalAmount = value;
            }
        }

        public decimal BillPrincipalUnpaidAmount
        {
            get
            {
                return m_dBillPrincipalUnpaidAmount;
            }
            set
            {
                m_dBillPrincipalUnpaidAmount = value;
            }
        }

        /// <summary>
        /// Holds query text only; nothing in this class runs it.
        /// </summary>
        public string ExceptionInsertQuery
        {
            get
            {
                return m_sExceptionInsertQuery;
            }
            set
            {
                m_sExceptionInsertQuery = value;
            }
        }

        public string ExceptionMessage
        {
            get
            {
                return m_sExceptionMessage;
            }
            set
            {
                m_sExceptionMessage = value;
            }
        }

        public bool IsException
        {
            get
            {
                return m_bIsException;
            }
            set
            {
                m_bIsException = value;
            }
        }

        #endregion

        public DDRBill()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBill");
        }

    }
}
