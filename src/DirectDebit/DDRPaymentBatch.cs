/*
 * Holds the header of a direct debit payment batch: extract date, key, number, total amount,
 * payment count, trace number and status flags. Numeric, date and number fields start from
 * NullDefault values, while the flag strings and the source start from fixed literals.
 */
using System;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRPaymentBatch
    {

        private DateTime m_dtExtractDate = NullDefault.DateTimeDefault;
        private int m_nPaymenBatchKey = NullDefault.IntDefault;
        private decimal m_dBatchAmount = NullDefault.DecimalDefault;
        private int m_nBatchCount = NullDefault.IntDefault;
        private string m_sBatchNumber = NullDefault.StringDefault;
        /// <summary>
        /// Auto-post and source have setters and can be changed; the post status and batch status
        /// have only getters, so from outside the class they stay at "N" and "O".
        /// </summary>
        private string m_sBatchIsAutoPost = "N";
        private string m_sBatchPostStatus = "N";
        private string m_BatchStatus = "O";
        private string m_sBatchSource = "DD";
        private int m_nTraceNo = NullDefault.IntDefault;

        private DDRProcessHelper m_objDDRHelper;


        public DateTime ExtractDate
        {
            get { return m_dtExtractDate; }
            set { m_dtExtractDate = value; }
        }

        public int PaymentBatchKey
        {
            get { return m_nPaymenBatchKey; }
            set { m_nPaymenBatchKey = value; }
        }

        public string PaymentBatchNumber
        {
            get { return m_sBatchNumber; }
            set { m_sBatchNumber = value; }
        }

        public decimal PaymentBatchAmount
        {
            get { return m_dBatchAmount; }
            set { m_dBatchAmount = value; }
        }

        /// <summary>
        /// Count and amount are separate fields; nothing here checks that they agree with the
        /// payments in the batch.
        /// </summary>
        public int PaymentBatchCount
        {
            get { return m_nBatchCount; }
            set { m_nBatchCount = value; }
        }

        public string PaymentBatchAutoPost
        {
            get { return m_sBatchIsAutoPost; }
            set { m_sBatchIsAutoPost = value; }
        }
        public string PaymentBatchPostStatus
        {
            get { return m_sBatchPostStatus; }
        }

        public string PaymentBatchSource
        {
            get { return m_sBatchSource; }
            set { m_sBatchSource = value; }
        }

        public string PaymentBatchStatus
        {
            get { return m_BatchStatus; }
        }

        public int PaymentTraceNo
        {
            get { return m_nTraceNo; }
            set { m_nTraceNo = value; }
        }

        /// <summary>
        /// Sets up only the helper; every other field keeps its initial value until assigned.
        /// </summary>
        public DDRPaymentBatch()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRPaymentBatch");
        }
    }
}
