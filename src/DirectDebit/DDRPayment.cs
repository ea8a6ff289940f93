/*
 * Holds one direct debit payment as a data object: account and payment keys, amount, received
 * time, an optional donation amount, and the bill keys the payment targets. Fields start from the
 * shared NullDefault values, and the source is fixed at "DD".
 */
using System;
using System.Collections;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRPayment
    {
        private int m_nAccountKey = NullDefault.IntDefault;
        private int m_nPaymentKey = NullDefault.IntDefault;
        private decimal m_dAmount = NullDefault.DecimalDefault;
        private DateTime m_dtReceived = NullDefault.DateTimeDefault;
        private String m_sReceivedBy = NullDefault.StringDefault;
        /// <summary>
        /// Has no setter, so PaymentSource reports "DD" for every instance.
        /// </summary>
        private String m_sSource = "DD";

        private DDRProcessHelper m_objDDRHelper;

        /// <summary>
        /// Created in the constructor; callers fill it through SpecificBillKeys, which returns this
        /// same list object rather than a copy.
        /// </summary>
        private ArrayList m_alBillKeys = null;

        /// <summary>
        /// The flag and the amount are set independently; nothing here ties a donation amount to
        /// the flag being true.
        /// </summary>
        private bool includeDonation = NullDefault.BoolDefault;
        private decimal donationAmount = NullDefault.DecimalDefault;

        public bool IsDonationIncluded
        {
            get { return includeDonation; }
            set { includeDonation = value; }
        }

        public decimal DonationAmount
        {
            get { return donationAmount; }
            set { donationAmount = value; }
        }

        public int AccountKey
        {
            get { return m_nAccountKey; }
            set { m_nAccountKey = value; }
        }

        public decimal PaymentAmount
        {
            get { return m_dAmount; }
            set { m_dAmount = value; }
        }

        public int PaymentKey
        {
            get { return m_nPaymentKey; }
            set { m_nPaymentKey = value; }
        }

        public DateTime PaymentReceivedDateTime
        {
            get { return m_dtReceived; }
            set { m_dtReceived = value; }
        }

        public String PaymentSource
        {
            get { return m_sSource; }
        }

        public ArrayList SpecificBillKeys
        {
            get { return m_alBillKeys; }
        }

        /// <summary>
        /// Creates the bill key list so SpecificBillKeys is non-null from construction on.
        /// </summary>
        public DDRPayment()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRPayment");
            m_alBillKeys = new ArrayList();
        }

        /// <summary>
        /// Only drops its reference to the bill key list when the object is finalized; it releases nothing else.
        /// </summary>
        ~DDRPayment()
        {
            if (m_alBillKeys != null)
            {
                m_alBillKeys = null;
            }
        }
    }

}
