/*
 * Holds one bank account's pre-note state for direct debit: the bank info key, an exception type,
 * the run key, a status string, and the transmit and ACH extract dates.
 */
using System;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRPreNoteBankAccount
    {
        private DDRProcessHelper m_objDDRHelper;

        /// <summary>
        /// These fields have no initializers, so until set they hold C# defaults: 0 for keys, the
        /// enum's zero value, null for the status and DateTime.MinValue for the dates.
        /// </summary>
        private int m_nBankInfoKey;
        private DDRExceptionType m_enException;
        private int m_nPreNoteDDRunKey;
        private string m_sPreNoteStatus;
        private DateTime m_dtTransmitDate;
        private DateTime m_dtPreNoteACHExtractDate;

        /// <summary>
        /// Reads and writes the bank info key field; the collection uses its string form as the
        /// dictionary key.
        /// </summary>
        public int BankAccountKey
        {
            get { return m_nBankInfoKey; }
            set { m_nBankInfoKey = value; }
        }

        public DDRExceptionType Exception
        {
            get { return m_enException; }
            set { m_enException = value; }
        } 

        public int PreNoteDDRunKey
        {
            get { return m_nPreNoteDDRunKey; }
            set { m_nPreNoteDDRunKey = value; }
        }

        public string PreNoteStatus
        {
            get { return m_sPreNoteStatus; }
            set { m_sPreNoteStatus = value; }
        }

        public DateTime TransmitDate
        {
            get { return m_dtTransmitDate; }
            set { m_dtTransmitDate = value; }
        }

        public DateTime PreNoteACHExtractDate
        {
            get { return m_dtPreNoteACHExtractDate; }
            set { m_dtPreNoteACHExtractDate = value; }
        }

        public DDRPreNoteBankAccount()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRPreNoteBankAccount");
        }

    }
}
