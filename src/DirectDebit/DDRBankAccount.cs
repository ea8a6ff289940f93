/*
 * Holds one bank account's share of a direct-debit run: its key, the bills charged to it, the
 * amount and number of bills it debits, and its exception state. It also holds a bill-type list
 * that starts empty and is exposed read-only. DDRBankAccountCollection stores these accounts
 * twice: in list order, and in a lookup keyed by the text of BankAccountKey. The key therefore has
 * to be set before an account is added.
 */
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.AccessControl;

using Welririx.Billing.BillingCommon;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBankAccount
    {
        #region Private Members

        DDRProcessHelper m_objDDRHelper = null;
        int m_nBankAccountKey = NullDefault.IntDefault;
        decimal m_dBADebitAmount = NullDefault.DecimalDefault;
        int m_nBABillsDebited = NullDefault.IntDefault;
        DDRExceptionType m_enException;
        /// <summary>
        /// Created empty by the constructor, but the Bills setter can replace it, so a caller
        /// holding the old reference may not see bills added afterwards.
        /// </summary>
        DDRBillCollection m_objBABills = null;
        DDRBillTypeCollection m_objBABillTypes = null;

        #endregion

        #region Public Properties

        public int BankAccountKey
        {
            get
            {
                return m_nBankAccountKey;
            }
            set
            {
                m_nBankAccountKey = value;
            }
        }

        public DDRBillCollection Bills
        {
            get
            {
                return m_objBABills;
            }
            set
            {
                m_objBABills = value;
            }
        }

        public decimal BADebitAmount
        {
            get
            {
                return m_dBADebitAmount;
            }
            set
            {
                m_dBADebitAmount = value;
            }
        }

        public int BABillsDebited
        {
            get
            {
                return m_nBABillsDebited;
            }
            set
            {
                m_nBABillsDebited = value;
            }
        }

        public DDRExceptionType BAException
        {
            get
            {
                return m_enException;
            }
            set
            {
                m_enException = value;
            }
        }

        /// <summary>
        /// Has no setter, so callers add bill types to the collection the constructor created.
        /// </summary>
        public DDRBillTypeCollection BABillTypes
        {
            get
            {
                return m_objBABillTypes;
            }
        }

        #endregion

        #region Constructors and Destructor

        public DDRBankAccount()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBankAccount");

            m_objBABills = new DDRBillCollection();
            m_objBABillTypes = new DDRBillTypeCollection();
        }

        /// <summary>
        /// The finalizer drops this account's references to the lists, which may still be referenced
        /// elsewhere through Bills or BABillTypes.
        /// </summary>
        ~DDRBankAccount()
        {
            if (m_objBABillTypes != null)
                m_objBABillTypes = null;

            if (m_objBABills != null)
                m_objBABills = null;
        }

        #endregion

    }

    public class DDRBankAccountCollection : DDRCollection<DDRBankAccount>
    {
        private DDRProcessHelper m_objDDRHelper = null;

        public DDRBankAccountCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBankAccountCollection");
        }

        /// <summary>
        /// Appends through BaseList, which is typed as List&lt;T&gt; and so calls the list's own
        /// Add instead of this override. It then registers the account under
        /// BankAccountKey.ToString(). A second account with the same key makes Dictionary.Add throw
        /// ArgumentException, and that account stays in the list.
        /// </summary>
        public override void Add(DDRBankAccount p_objBankAccount)
        {
            this.BaseList.Add(p_objBankAccount);
            this.DictionaryObject.Add(p_objBankAccount.BankAccountKey.ToString(), p_objBankAccount);
        }

    }
}
