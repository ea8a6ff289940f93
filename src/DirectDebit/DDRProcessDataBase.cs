/*
 * Holds the data of one direct debit run and loads it from the database. The run's own criteria
 * are read in the constructor, the shared setup in LoadGlobalSetup, and the pre-note bank accounts
 * and qualifying bills in LoadRunData. LoadGlobalSetup has to come first, because the pre-note
 * flag, output directory and ACH file name used by LoadRunData and its clearing steps are only
 * filled by it. For the SelectBill and Output phases the previous run is undone before bills are
 * reselected. Selected bills are grouped into a tree of extract dates, bank accounts and bills,
 * and copies made by Clone share the collections and the bill count with their source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Security;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.Generation;
using Welririx.CDBProcsLib;
using Welririx.Core.Data.Provider;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Billing;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Summary description for DDRProcessDataBase.
	/// </summary>
	public class DDRProcessDataBase : ICloneable
	{
		#region private member variables

		/// <summary>
		/// Set to the construction time; LoadDDSetup adds the pre-note day offset to it to get the
		/// pre-note extract date.
		/// </summary>
		private DateTime m_dtDDRunStart = NullDefault.DateTimeDefault;
		/// <summary>
		/// Used for every log entry at method start and end and for running the SELECT and
		/// non-select statements, except the few that go through DataServices directly.
		/// </summary>
		private DDRProcessHelper m_objDDHelper = null;

		//DDRun
		//Pulled directly from the DB

		private int m_nDDRunKey=NullDefault.IntDefault;
		private int m_nDDRBillRunKey=NullDefault.IntDefault;
		private int m_nDDRScheduleKey=NullDefault.IntDefault;
		private int m_nDDRBillTypeKey=NullDefault.IntDefault;
		private string m_sDDRBillingCycle=NullDefault.StringDefault;
		private DateTime m_dtDDRExtractThroughDate=NullDefault.DateTimeDefault;
		private string m_sDDRRunBy=NullDefault.StringDefault;
		private bool m_bDDRCreateACHFile=NullDefault.BoolDefault;
		private bool m_bDDRIsReRun=NullDefault.BoolDefault;
		private bool m_bDDRReCalculate=NullDefault.BoolDefault;
		private bool m_bDDRIsHalted=NullDefault.BoolDefault;
		
		private ArrayList m_alDDRunAccounts = new ArrayList();

		//Based on the DDRun
		private IDirectDebitRun m_objDDRun = null;
		/// <summary>
		/// Flag set worked out by the helper from the run in LoadDDRunCriteria; LoadRunData tests
		/// it with bitwise AND to decide whether to clear the last run and whether to load banks
		/// and bills.
		/// </summary>
		private DirectDebitRunPhases m_enDDRunPhases;
		/// <summary>
		/// Incremented once per bank row loaded for pre-note; a second load adds to it again
		/// instead of starting over.
		/// </summary>
		private int m_nDDRunPreNoteBanksCount=NullDefault.IntDefault;
		// One count for the run data and all its copies (each task works on a copy), so that the
		// bills every task writes out as exceptions come off the run's one total.
		private int[] m_nDDRunBillsCount = { NullDefault.IntDefault };
		private int m_nDDRunAccountsCount = NullDefault.IntDefault;
		private int m_nDDRunPaymentBatchCount=NullDefault.IntDefault;
		private decimal m_dDDRunDebitedAmount=NullDefault.DecimalDefault;
		private int m_nDDRunTotalBillsInException=NullDefault.IntDefault;
		
		//Counters
		private int m_nDRunBanksPreNoted=NullDefault.IntDefault;
		private int m_nDDRunBillsDebited=NullDefault.IntDefault;
		private int m_nACHEntriesCount=NullDefault.IntDefault;
		private ArrayList m_nDDRunAccountsDebited = new ArrayList();
		private int m_nDDRunAccountsDebitedCount=NullDefault.IntDefault;

        //DDRunSetup
		private string m_sDDGAchFormatFile;
		private string m_sDDGAchOutputDirectory;
		/// <summary>
		/// Stays in effect until LoadDDSetup finds a setup row; DeleteDDPayments deletes the file
		/// named by the output directory and this value, so without a loaded setup it looks for
		/// this name.
		/// </summary>
		private string m_sDDGAchFileName="Test.txt";
		private bool m_bDDGCombineAmount;
		private string m_sDDGAmountCriteria;
		private decimal m_dDDGMaximumAmount;
		private decimal m_dDDGMinimumAmount;
		/// <summary>
		/// Filled from the setup row; it gates both loading banks to pre-note and returning this
		/// run's pre-noted banks to pending in ClearLastRun, and it stays false until LoadDDSetup
		/// sets it.
		/// </summary>
		private bool m_bDDGPreNote;
		private int m_nDDGPreNoteNumberOfDays;
		private int m_nDDGPreNoteExtractDateDays;
		/// <summary>
		/// Run start plus DDPreNoteExtractDateDays, computed in LoadDDSetup.
		/// </summary>
		private DateTime m_dtDDPreNoteExtractDate;
		private bool m_bDDGRefreshExtractAmount;

		//Other DDRunData
		private DDRBillTypeSetupCollection m_objDDGBillTypeSetups;
		/// <summary>
		/// Receives one entry per row of the pre-note bank query; nothing here removes entries.
		/// </summary>
		private DDRPreNoteBankAccountCollection m_objDDRunPreNoteBankAccounts;
		/// <summary>
		/// Top of the tree built from the selected bills: extract dates keyed by their short date
		/// text, each holding bank accounts that hold bills.
		/// </summary>
		private DDRExtractDateCollection m_objDDRunExtractDates;
		#endregion

		#region public properties

		public int DDRunKey
		{
			get {return m_nDDRunKey;} 
		}

		public DirectDebitRunPhases DDRunPhases
		{
			get {return m_enDDRunPhases;} 
		}

		public DateTime DDRunStartDateTime
		{
			get {return m_dtDDRunStart;} 
		}
	
		public string DDAchFormatFile 
		{
			get {return m_sDDGAchFormatFile;}
			set {m_sDDGAchFormatFile = value;}
		}

        public string DDAchOutputDirectory
        {
            get { return m_sDDGAchOutputDirectory; }
            set { m_sDDGAchOutputDirectory = value; }
        }

		public string DDAchFileName 
		{
			get {return m_sDDGAchFileName;}
			set {m_sDDGAchFileName = value;}
		}

		public string DDAmountCriteria 
		{
			get {return m_sDDGAmountCriteria;}
			// Stored upper-cased, so "Principal" becomes "PRINCIPAL"; a null value throws on
			// ToUpper.
			set {m_sDDGAmountCriteria = value.ToUpper();}
		}
        
		public bool DDIsCombineAmount 
		{
			get {return m_bDDGCombineAmount;}
			set {m_bDDGCombineAmount = value;}
		}
		
		public bool DDIsPreNote 
		{
			get {return m_bDDGPreNote;}
			set {m_bDDGPreNote = value;}
		}

		public decimal DDMaximumAmount 
		{
			get {return m_dDDGMaximumAmount;}
			set {m_dDDGMaximumAmount = value;}
		}
		
		public decimal DDMinimumAmount 
		{
			get {return m_dDDGMinimumAmount;}
			set {m_dDDGMinimumAmount = value;}
		}
		
		public int DDPreNoteNumberOfDays 
		{
			get {return m_nDDGPreNoteNumberOfDays;}
			set {m_nDDGPreNoteNumberOfDays = value;}
		}
		
		public int DDPreNoteExtractDateDays 
		{
			get {return m_nDDGPreNoteExtractDateDays;}
			set {m_nDDGPreNoteExtractDateDays = value;}
		}

		public DateTime DDPreNoteExtractDate
		{
			get{return m_dtDDPreNoteExtractDate;}
			set {m_dtDDPreNoteExtractDate = value;}
		}
		
		public bool DDIsRefreshExtractAmount 
		{
			get {return m_bDDGRefreshExtractAmount;}
			set {m_bDDGRefreshExtractAmount = value;}
		}

		// Additional properties on other DDRUN related criteria
		public DDRBillTypeSetupCollection DDBillTypeSetups
		{
			get{return m_objDDGBillTypeSetups;}
			set {m_objDDGBillTypeSetups = value;}
		}

		public int DDRunBillRunKey
		{
			get {return m_nDDRBillRunKey;}
			set {m_nDDRBillRunKey = value;}
		}

		public int DDRunBillTypeKey 
		{
			get {return m_nDDRBillTypeKey;}
			set {m_nDDRBillTypeKey = value;}
		}

		public string DDRunBillingCycle
		{
			get {return m_sDDRBillingCycle;}
			set {m_sDDRBillingCycle = value;}
		}

		public bool DDRunGenerateFile
		{
			get {return m_bDDRCreateACHFile;}
			set {m_bDDRCreateACHFile = value;}
		}

		public DateTime DDRunExtractThroughDate
		{
			get {return m_dtDDRExtractThroughDate;}
			set {m_dtDDRExtractThroughDate = value;}
		}

		public string DDRunBy
		{
			get {return m_sDDRRunBy;}
			set {m_sDDRRunBy = value;}
		}

		public bool DDRunIsReRun
		{
			get {return m_bDDRIsReRun;}
			set {m_bDDRIsReRun = value;}
		}

		public bool DDRunIsReCalculate
		{
			get {return m_bDDRReCalculate;}
			set {m_bDDRReCalculate = value;}
		}

		public int DDRunSchedulekey
		{
			get {return m_nDDRScheduleKey;}
			set {m_nDDRScheduleKey = value;}
		}

		public DDRExtractDateCollection DDRunExtractDates
		{
			get {return m_objDDRunExtractDates;}
			set {m_objDDRunExtractDates = value;}
		}

		public DDRPreNoteBankAccountCollection DDRunPreNoteBankAccounts 
		{
			get{return m_objDDRunPreNoteBankAccounts;}
			set {m_objDDRunPreNoteBankAccounts = value;}
		}

		public bool DDRunIsProcessHalted
		{
			get {return m_bDDRIsHalted;}
			set {m_bDDRIsHalted = value;}
		}

		public int DDRunPaymentBatchCount
		{
			get {return m_nDDRunPaymentBatchCount;}
			set {m_nDDRunPaymentBatchCount = value;}
		}

		public int DDRunBillsDebited
		{
			get {return m_nDDRunBillsDebited;}
			set {m_nDDRunBillsDebited = value;}
		}

		public int DDRunBanksPreNoted
		{
			get {return m_nDRunBanksPreNoted;} 
			set {m_nDRunBanksPreNoted = value;}
		}

		public decimal DDRunDebitAmount
		{
			get {return m_dDDRunDebitedAmount;} 
			set {m_dDDRunDebitedAmount = value;}
		}

		public int DDRunBillsCount 
		{
			// Reads and writes the single slot of the shared array, so a value set through this
			// instance or any of its copies is seen by all of them.
			get {return m_nDDRunBillsCount[0];}
			set {m_nDDRunBillsCount[0] = value;}
		}
		
		public int DDRunPreNoteBanksCount 
		{
			get {return m_nDDRunPreNoteBanksCount;}
			set {m_nDDRunPreNoteBanksCount = value;}
		}

		public int DDACHEntriesCount 
		{
			get {return m_nACHEntriesCount;}
			set {m_nACHEntriesCount = value;}
		}

		public int DDRunAccountsCount 
		{
			get {return m_nDDRunAccountsCount;}
			set {m_nDDRunAccountsCount = value;}
		}
		
		public int DDRunAccountsDebitedCount 
		{
			get {return m_nDDRunAccountsDebitedCount;}
			set {m_nDDRunAccountsDebitedCount = value;}
		}

        public ArrayList DDRunAccounts
        {
            get { return m_alDDRunAccounts; }
            set { m_alDDRunAccounts = value; }
        }

        public ArrayList DDRunAccountsDebited
        {
            get { return m_nDDRunAccountsDebited; }
            set { m_nDDRunAccountsDebited = value; }
        }

		public int DDRunBillsInException
		{
			get {return m_nDDRunTotalBillsInException;}
			set {m_nDDRunTotalBillsInException = value;}
		}

		/// <summary>
		/// Chosen in the constructor from the run's provider or the current user's;
		/// GetDDRunBills_WhereClause renders its upper-case comparisons through it.
		/// </summary>
		protected Dialect Dialect
		{
			get; set;
		}

		#endregion

		#region constructor

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="p_objDDRun">an instance of the DirectDebitRun</param>
		public DDRProcessDataBase(IDirectDebitRun p_objDDRun)
		{
			m_objDDHelper = new DDRProcessHelper("DDRProcessDataBase");
			m_dtDDRunStart = DateTime.Now;
			m_objDDRun = p_objDDRun;
			// The collections are created before any load, so the load methods can add to them
			// without null checks.
			m_objDDGBillTypeSetups = new DDRBillTypeSetupCollection();
			m_objDDRunPreNoteBankAccounts = new DDRPreNoteBankAccountCollection();
			m_objDDRunExtractDates = new DDRExtractDateCollection();

			// With a run, its criteria are copied into fields first and the reference is then
			// dropped, so after construction the object keeps only the copied values and no run.
			if (m_objDDRun != null)
			{
				m_nDDRunKey = m_objDDRun.DirectDebitRunKey;
				LoadDDRunCriteria();
				Dialect = m_objDDRun.GetProvider().Dialect;
				m_objDDRun = null;
			}
			else
			{
				// Without a run only the current user's provider can supply the dialect;
				// construction fails with ApplicationException when no current user is available.
				if (UserSecurityService.IsCurrentUserAvailable)
				{
					Dialect = UserSecurityService.CurrentUser.GetProvider().Dialect;
				}
				else
				{
					throw new ApplicationException("Unable to get current user to create the Dialect");
				}
			}
		}

		#endregion

		#region public method implementations

        /// <summary>
        /// do reRun or ReCalculate stuff
        /// Load Bank Accounts and Bills for DD
        /// </summary>
        /// <param name="p_objUser"></param>
        /// <returns></returns>
        public virtual Result LoadRunData( IAccessUser p_objUser )
        {
            // Relies on LoadGlobalSetup having run first, since DDIsPreNote, the output directory
            // and the ACH file name used below are set only by LoadDDSetup. Results are combined
            // with +=, and each later step runs only while the combined result still reports
            // success.
            Result objResult = Result.Success; ;
            this.m_objDDHelper.PublishMethodStart("LoadRunData");

            // 如果执行DDRun的阶段是：SelectBill/CreateFile, 就要清除上次DDRun所选取的BPay数据

            if ((this.m_enDDRunPhases & ( 
                DirectDebitRunPhases.SelectBill | 
                DirectDebitRunPhases.Output )) > 0)
            {
                // Only SelectBill and Output undo the earlier run before reselecting; a run with
                // only the Create flag loads without clearing anything.
                objResult += this.ClearLastRun(p_objUser);
            }

            // Loading covers the SelectBill, Output and Create phases; a phase set with none of
            // these flags returns without loading.
            if (objResult.IsSuccess)
            {
                if ((this.m_enDDRunPhases & (
                    DirectDebitRunPhases.SelectBill |
                    DirectDebitRunPhases.Output |
                    DirectDebitRunPhases.Create )) > 0)
                {
                    //Load the Bank accounts to prenote
                    if (this.DDIsPreNote)
                    {
                        // Pre-note banks load only when the setup enables pre-notes, and bills
                        // load only if that step succeeded.
                        objResult += this.LoadQualifyingPreNoteBankAccounts(p_objUser);
                    }

                    //Load the Bills
                    if (objResult.IsSuccess)
                    {
                        objResult += this.LoadQualifyingBillsForDirectDebit(p_objUser);
                    }
                    else
                    {
                        objResult += new Result(
                            this,
                            (long)CDBMessages.KD_UNEXPECTED_ERR,
                            ResultSeverity.Error,
                            "Error occurred while loading BankAccounts to PreNote in LoadRunData().");
                    }
                }
            }
            else
            {
                // Reached when clearing failed; neither banks nor bills are loaded, so no new
                // selection mixes with the old run's rows.
                objResult += new Result(
                    this,
                    (long)CDBMessages.KD_UNEXPECTED_ERR,
                    ResultSeverity.Error,
                    "Error occurred while clearing the Payments and PaymentBatches for ReRun/ReCalculate in LoadRunData().");
            }

            m_objDDHelper.PublishMethodEnd(objResult, "LoadRunData");

            return objResult;
        }

        /// <summary>
        /// Load global settings about DDRunSetup and BillTypeSetup
        /// Load the setup data which is shared across all the accounts
        /// This could also be ;oaded at individual account level depending on the business setup
        /// </summary>
        /// <param name="p_objUser"></param>
        /// <returns></returns>
        public virtual Result LoadGlobalSetup( IAccessUser p_objUser )
        {
            // Reads the setup row first and then the bill type setups for the run's bill type key;
            // the second load is skipped, with an extra error added, when the first fails.
            Result objResult = Result.Success;
            m_objDDHelper.PublishMethodStart("LoadGlobalSetup");
            objResult += this.LoadDDSetup(p_objUser);

            if (objResult.IsSuccess)
            {
                objResult += this.m_objDDGBillTypeSetups.LoadDDBillTypeSetup(this.m_nDDRBillTypeKey, p_objUser);
            }
            else
            {
                objResult += new Result(
                    this,
                    (long)CDBMessages.KD_UNEXPECTED_ERR,
                    ResultSeverity.Error,
                    "Error occurred while loading DirectDebitSetup in LoadGlobalSetupData().");
            }

            m_objDDHelper.PublishMethodEnd(objResult, "LoadGlobalSetup");
            return objResult;
        }

		#region IClonable implementation 

        /// <summary>
        /// Clones the instance. This method should not be used!
        /// </summary>
        /// <returns>a cloned copy</returns>
        public object Clone()
        {
            // The parameterless ICloneable form always throws, so copies can only be made through
            // Clone(IDirectDebitRun).
            throw new NotSupportedException("Use Clone(IDirectDebitRun) to clone this object");
        }

        /// <summary>
        /// clone the instance
        /// </summary>
        /// <returns>a cloned copy</returns>
        public object Clone(IDirectDebitRun run)
        {
            // MemberwiseClone is shallow: the copy shares the collections, the ArrayLists and the
            // one-element bill count array with this instance, so changes made through either are
            // seen by both.
            DDRProcessDataBase clone = (DDRProcessDataBase)this.MemberwiseClone();

            Clone(clone);

            return clone;
        }

        /// <summary>
        /// Empty in the base class, so a base copy stays fully shallow; a derived class can
        /// override it to give the copy its own copies of fields.
        /// </summary>
        protected virtual void Clone(DDRProcessDataBase clone)
        {
        }

		#endregion

        /// <summary>
        /// Description: Initiate Direct DebitSetup data
        /// Method Signature: LoadDDSetup(IAccessUser p_objUser)
        /// </summary>
        /// <param name="p_objUser">User information object</param>
        /// <returns>Result object for the status of the operation</returns>
        private Result LoadDDSetup(IAccessUser p_objUser)
        {
            // Reads the direct debit setup into the DD properties; it is the only place the ACH
            // file name, the pre-note flag and the pre-note extract date get their real values.
            Result objResult = Result.Success;
            StringBuilder sbSelect = new StringBuilder();
            DataSet objDDSetupDataSet = new DataSet();
            this.m_objDDHelper.PublishMethodStart(" LoadDDSetup ");
            sbSelect.Append("SELECT");
            sbSelect.Append(" DIRECTDEBITSETUP.ACHFORMATFILE AS ACHFORMATFILE");
            sbSelect.Append(" ,DIRECTDEBITSETUP.ACHOUTPUTDIRECTORY AS ACHOUTPUTDIRECTORY");
            sbSelect.Append(" ,DIRECTDEBITSETUP.COMBINEAMOUNT AS COMBINEAMOUNT");
            sbSelect.Append(" ,DIRECTDEBITSETUP.DIRECTDEBITAMTCRITERIA AS DIRECTDEBITAMOUNTCRITERIA");
            sbSelect.Append(" ,DIRECTDEBITSETUP.MAXIMUMAMOUNT AS MAXIMUMAMOUNT");
            sbSelect.Append(" ,DIRECTDEBITSETUP.MINIMUMAMOUNT AS MINIMUMAMOUNT");
            sbSelect.Append(" ,DIRECTDEBITSETUP.PRENOTE AS ISPRENOTE");
            sbSelect.Append(" ,DIRECTDEBITSETUP.PRENOTENUMBEROFDAYS AS PRENOTENUMBEROFDAYS");
            sbSelect.Append(" ,DIRECTDEBITSETUP.PRENOTEEXTRACTDATEDAYS AS PRENOTEEXTRACTDATEDAYS");
            sbSelect.Append(" ,DIRECTDEBITSETUP.REFRESHEXTRACTAMOUNT AS REFRESHEXTRACTAMOUNT");
            sbSelect.Append(" FROM BILLING.DIRECTDEBITSETUP DIRECTDEBITSETUP");
            sbSelect.Append(" WHERE DIRECTDEBITSETUP.DIRECTDEBITSETUPKEY > 1");
            objResult += this.m_objDDHelper.ExecuteSelectQuery(sbSelect.ToString(), p_objUser, ref objDDSetupDataSet);
            // Only the first returned row with key above 1 is used; when no row comes back every
            // setup field keeps its prior value and the result still reports success.
            if (objResult.IsSuccess && objDDSetupDataSet != null && objDDSetupDataSet.Tables.Count > 0 && objDDSetupDataSet.Tables[0].Rows.Count > 0)
            {
                //引入私有变量
                this.DDAchFormatFile = Converter.CastToString(objDDSetupDataSet.Tables[0].Rows[0]["ACHFORMATFILE"]);
                this.DDAchOutputDirectory = Converter.CastToString(objDDSetupDataSet.Tables[0].Rows[0]["ACHOUTPUTDIRECTORY"]);
                // The setter upper-cases the criteria text.
                this.DDAmountCriteria = Converter.CastToString(objDDSetupDataSet.Tables[0].Rows[0]["DIRECTDEBITAMOUNTCRITERIA"]);
                this.DDMaximumAmount = this.m_objDDHelper.ParseDecimalValue(objDDSetupDataSet.Tables[0].Rows[0]["MAXIMUMAMOUNT"]);
                this.DDMinimumAmount = this.m_objDDHelper.ParseDecimalValue(objDDSetupDataSet.Tables[0].Rows[0]["MINIMUMAMOUNT"]);
                this.DDPreNoteNumberOfDays = Converter.CastToInt(objDDSetupDataSet.Tables[0].Rows[0]["PRENOTENUMBEROFDAYS"]);
                this.DDPreNoteExtractDateDays = Converter.CastToInt(objDDSetupDataSet.Tables[0].Rows[0]["PRENOTEEXTRACTDATEDAYS"]);
                // Example: a run started 10 March at 14:00 with PRENOTEEXTRACTDATEDAYS 5 gives 15
                // March at 14:00.
                this.DDPreNoteExtractDate = this.DDRunStartDateTime.AddDays(this.DDPreNoteExtractDateDays);
                // Run key 42 gives DD_42.Txt; DeleteDDPayments deletes this file from the output
                // directory when the run is cleared.
                this.DDAchFileName = "DD_" + this.DDRunKey + ".Txt";
                // The stored text is upper-cased before comparing, so 'y' and 'Y' give true and
                // anything else, including blank, gives false; the two flags below follow the same
                // rule.
                if (Converter.CastToString(objDDSetupDataSet.Tables[0].Rows[0]["COMBINEAMOUNT"]).ToUpper() == "Y")
                {
                    this.DDIsCombineAmount = true;
                }
                else
                {
                    this.DDIsCombineAmount = false;
                }
                if (Converter.CastToString(objDDSetupDataSet.Tables[0].Rows[0]["ISPRENOTE"]).ToUpper() == "Y")
                {
                    this.DDIsPreNote = true;
                }
                else
                {
                    this.DDIsPreNote = false;
                }
                if (Converter.CastToString(objDDSetupDataSet.Tables[0].Rows[0]["REFRESHEXTRACTAMOUNT"]).ToUpper() == "Y")
                {
                    this.DDIsRefreshExtractAmount = true;
                }
                else
                {
                    this.DDIsRefreshExtractAmount = false;
                }
            }
            this.m_objDDHelper.PublishMethodEnd(Result.Success, "LoadDDSetup");
            return objResult;
        }

		/// <summary>
		/// Description: Initiate DirectDebitRun data
		/// Method Signature: LoadDDRunCriteria()
		/// </summary>
		/// <returns>Result object for the status of the operation</returns>
		private Result LoadDDRunCriteria()
		{
			// Called only from the constructor while the run reference is still set. Each value is
			// read through a chain of members such as Schedule, BillType, BillRun, BillingCycle
			// and UserInfo.Employee, so a null link anywhere throws here.
			Result objResult = Result.Success;
			this.m_objDDHelper.PublishMethodStart("LoadDDRunCriteria");
			if (this.m_objDDRun !=null)
			{
                m_nDDRScheduleKey = m_objDDRun.Schedule.ScheduleKey;
                m_nDDRBillTypeKey = m_objDDRun.BillType.BillTypeKey;
                m_nDDRBillRunKey = m_objDDRun.BillRun.BillRunKey;
                m_sDDRBillingCycle = m_objDDRun.BillingCycle.Code;
                m_dtDDRExtractThroughDate = m_objDDRun.ExtractThroughDate;
                m_bDDRCreateACHFile = m_objDDRun.CreateACHFile;
                m_bDDRIsReRun = m_objDDRun.IsReRun;
                m_sDDRRunBy = m_objDDRun.UserInfo.Employee.EmployeeID;
				// The phase flags come from the helper's reading of the run and decide what
				// LoadRunData clears and loads.
				m_enDDRunPhases = m_objDDHelper.ProcessPhaseFlags(m_objDDRun);
			}
			else
			{
				objResult += new Result(	
					this,
					1364997L,
					ResultSeverity.Error,
					"DirectDebitRun object is null in DDRProcessDataBase:LoadDDRunCriteria().");
			}
			this.m_objDDHelper.PublishMethodEnd(Result.Success, "LoadDDRunCriteria");
			return objResult;
		}

		/// <summary>
		/// Description: Initiate BankAccount data those with PreNote to A
		/// Method Signature: LoadQualifyingPreNoteBankAccounts(IAccessUser p_objUser)
		/// </summary>
		/// <param name="p_objUser">User information object</param>
		/// <returns>Result object for the status of the operation</returns>
		private Result LoadQualifyingPreNoteBankAccounts(IAccessUser p_objUser)
		{
			Result objResult = Result.Success;
			StringBuilder sbSelect = new StringBuilder();
			DataSet objDDPreNoteAccountDataSet = new DataSet();
			this.m_objDDHelper.PublishMethodStart("LoadQualifyingPreNoteBankAccounts");

			// Uses the user's provider dialect; the current-date function is rendered once and
			// reused in both date conditions.
			Dialect objCommonDialect = p_objUser.GetProvider().Dialect;
			string sCurrentDateFunction = objCommonDialect.RenderCurrentDateFunction();

			// Selects banks in pending status 'P' that are not yet tied to a run (PRENOTEDDRUNKEY
			// 1, the value UpdatePreNoteBankAccounts restores) and whose account direct debit
			// record is in force today. DISTINCT keeps a bank shared by several accounts to one
			// row.
			sbSelect.AppendFormat(@"
                                SELECT DISTINCT IDENTITYBANK.IDENTBANKKEY AS BankAccountKey
                                FROM   RESOURCES.IDENTBANK IDENTITYBANK
                                       INNER JOIN BILLING.ACCOUNTDIRECTDEBIT ACCOUNTDIRECTDEBIT
                                         ON IDENTITYBANK.IDENTBANKKEY = ACCOUNTDIRECTDEBIT.IDENTITYBANKINGKEY
                                WHERE  {0} 
	                                   AND {1} 
	                                   AND {2}
	                                   AND IDENTITYBANK.PRENOTEDDRUNKEY = 1
                                       AND IDENTITYBANK.IDENTBANKKEY > 1
                                ORDER  BY IDENTITYBANK.IDENTBANKKEY 
                                ",
                objCommonDialect.RenderUpperExpression("IDENTITYBANK.DIRECTDEBITSTATUS", "'P'"),
                objCommonDialect.RenderNullDateExpression("ACCOUNTDIRECTDEBIT.EFFECTIVEDATE", sCurrentDateFunction, ComparisonOperator.LessThanEqual, sCurrentDateFunction),
                objCommonDialect.RenderNullDateExpression("ACCOUNTDIRECTDEBIT.EXPIREDATE", sCurrentDateFunction, ComparisonOperator.GreaterThan, sCurrentDateFunction));

			objResult += this.m_objDDHelper.ExecuteSelectQuery(sbSelect.ToString(), p_objUser, ref objDDPreNoteAccountDataSet);
			if (objResult.IsSuccess && objDDPreNoteAccountDataSet != null && objDDPreNoteAccountDataSet.Tables.Count > 0 && objDDPreNoteAccountDataSet.Tables[0].Rows.Count > 0)
			{
				try
				{
					DDRPreNoteBankAccount objDDBankAccount;
					// Each row adds a new entry and bumps the count; entries from earlier calls
					// stay in the collection.
					foreach (DataRow objDataRow in objDDPreNoteAccountDataSet.Tables[0].Rows)
					{
						objDDBankAccount = new DDRPreNoteBankAccount();
						objDDBankAccount.BankAccountKey = Converter.CastToInt(objDataRow["BankAccountKey"]);
						this.m_objDDRunPreNoteBankAccounts.Add(objDDBankAccount);
						this.m_nDDRunPreNoteBanksCount++;
					}
				}
				catch(Exception ex)
				{
					// A conversion failure partway through leaves the entries already added in
					// place and reports the exception in the result.
					objResult += new Result(	
						this,
						(long)CDBMessages.KD_UNEXPECTED_ERR,
						ResultSeverity.Error,
						"Error occurred in LoadPreNoteBankAccount",
						ex);
				}
			}
			this.m_objDDHelper.PublishMethodEnd(objResult, "LoadQualifyingPreNoteBankAccounts");
			return objResult;
		}

		/// <summary>
		/// Description: Initiate qualifying bills for Direct Debit
		/// Method Signature: LoadQualifyingBillsForDirectDebit(IAccessUser p_objUser)
		/// </summary>
		/// <param name="p_objUser">User information object</param>
		/// <returns>Result object for the status of the operation</returns>
		private Result LoadQualifyingBillsForDirectDebit(IAccessUser p_objUser)
		{
			// Runs one query per bill type direct debit setup, appends all result rows into one
			// table, and only when every query succeeded hands the table to the overload that
			// builds the extract date tree.
			Result objResult = Result.Success;
            try
            {
                DataTable dtQualifyingBills = new DataTable();
                this.m_objDDHelper.PublishMethodStart(" LoadQualifyingBillsForDirectDebit ");
                // Every bill type setup is loaded, not only the run's bill type; the run's bill
                // type key still narrows each query in the where clause.
                IBillTypeDirectDebitSetupCollection objAllBillDDSetups = 
                    ServerApplication.NewComponent("Welririx.Billing.BillTypeDirectDebitSetupCollection", p_objUser) as IBillTypeDirectDebitSetupCollection;
                objResult += objAllBillDDSetups.Load();

                foreach (IBillTypeDirectDebitSetup objBillTypeDDSetup in objAllBillDDSetups)
                {
                    StringBuilder sbSelect = new StringBuilder();
                    DataSet tempDataSet = new DataSet();
                    // PRINCIPAL takes every unpaid bill not yet in a run whose key is above the
                    // highest key of that account's bills already in a run or paid. Example: bills
                    // 100 paid, 110 in run 5, 120 and 130 unpaid give a maximum of 110, so 120 and
                    // 130 are selected. With no such bill the fallback of 1 admits every unpaid
                    // key above 1.
                    if (objBillTypeDDSetup.ExtractAmountCriteria.ToUpper().Equals("PRINCIPAL"))
                    {
                        sbSelect.Append(
                            this.GetDDRunBills_SelectClause(p_objUser, objBillTypeDDSetup) + " " +
                            this.GetDDRunBills_FromClause("ACCOUNT") + " " +
                            this.GetDDRunBills_WhereClause(objBillTypeDDSetup, objBillTypeDDSetup.BillType.BillTypeKey, true, TypeofBill.UnBilled,
                            p_objUser.GetProvider().PlatformVendor, false, false) + " ");
                        // The fallback for an empty subquery is written with ISNULL on SQL Server
                        // and NVL on every other vendor.
                        if (p_objUser.GetProvider().PlatformVendor == PlatformVendor.MSSQL)
                        {
                            sbSelect.Append(" AND Bill.BillKEY > ISNULL( ( ");
                        }
                        else
                        {
                            sbSelect.Append(" AND Bill.BillKEY > NVL( ( ");
                        }

                        // The inner query uses alias ACCOUNTINNER and, with principalMax set, is
                        // tied to the outer ACCOUNT row, so the maximum is taken per outer account
                        // and bill type.
                        sbSelect.Append(
                            this.GetDDRunBills_SelectClauseWithMax() + " " +
                            this.GetDDRunBills_FromClause("ACCOUNTINNER") + " " +
                            this.GetDDRunBills_WhereClause(objBillTypeDDSetup, objBillTypeDDSetup.BillType.BillTypeKey, true, TypeofBill.All,
                            p_objUser.GetProvider().PlatformVendor, true, true) + " " +
                            this.GetDDRunBills_GroupByClause("ACCOUNTINNER"));

                        sbSelect.Append("                      ), 1 ) ");
                        sbSelect.Append(this.GetDDRunBills_OrderByClause());
                    }
                    else
                    {
                        // Other criteria take only the newest unpaid bill of each account and bill
                        // type, and then only if it is not already in a run. Example: unpaid bills
                        // 100 and 120 give 120; if 120 already carries a run key above 1, nothing
                        // is selected for that account.
                        sbSelect.Append(
                            this.GetDDRunBills_SelectClause(p_objUser, objBillTypeDDSetup) + " " +
                            this.GetDDRunBills_FromClause("ACCOUNT") + " " +
                            this.GetDDRunBills_WhereClause(objBillTypeDDSetup, objBillTypeDDSetup.BillType.BillTypeKey, true, TypeofBill.UnBilled,
                            p_objUser.GetProvider().PlatformVendor, false, false) + " ");
                        sbSelect.Append(" AND Bill.BillKEY IN ( ");
                        sbSelect.Append(
                            this.GetDDRunBills_SelectClauseWithMax() + " " +
                            this.GetDDRunBills_FromClause("ACCOUNTINNER") + " " +
                            this.GetDDRunBills_WhereClause(objBillTypeDDSetup, objBillTypeDDSetup.BillType.BillTypeKey, false, TypeofBill.UnBilled,
                            p_objUser.GetProvider().PlatformVendor, false, true) + " " +
                            this.GetDDRunBills_GroupByClause("ACCOUNTINNER"));
                        sbSelect.Append("                      ) ");
                        sbSelect.Append(this.GetDDRunBills_OrderByClause());
                    }

                    string sLoggingmessage = "LoadQualifyingBillsForDirectDebit:" + sbSelect.ToString();

                    this.m_objDDHelper.Publish(sLoggingmessage);

                    // @TranDate is always bound, because every where clause compares the mandate
                    // expire date with it.
                    DBParameter parameter = new DBParameter("@TranDate", ServerApplication.GetDateNow(), DbType.DateTime);

                    DBParameterCollection paramCollection;
                    // @ExtractThroughDate and @BillingCycle are bound under the same tests
                    // GetDDRunBills_WhereClause uses to write their placeholders, which keeps the
                    // SQL and the parameter list in step.
                    if (DDRunExtractThroughDate != NullDefault.DateTimeDefault)
                    {
                        DBParameter p_parameter = new DBParameter("@ExtractThroughDate", DDRunExtractThroughDate, DbType.DateTime);
                        paramCollection = new DBParameterCollection() { parameter, p_parameter };
                    }
                    else
                    {
                        paramCollection = new DBParameterCollection() { parameter };
                    }

                    if (DDRunBillingCycle.Trim() != NullDefault.StringDefault)
                    {
                        // On Oracle the value is upper-cased to match the upper-case comparison
                        // rendered for that vendor; other vendors compare the value as stored.
                        string sBillingCycle = (p_objUser.GetProvider().PlatformVendor == PlatformVendor.Oracle) ? DDRunBillingCycle.ToUpper() : DDRunBillingCycle;
                        paramCollection.Add(new DBParameter("@BillingCycle", sBillingCycle, DbType.String));
                    }

                    objResult += this.m_objDDHelper.ExecuteSelectQuery(sbSelect.ToString(), paramCollection, p_objUser, ref tempDataSet);

                    if (dtQualifyingBills.Columns.Count == NullDefault.IntDefault)
                    {
                        dtQualifyingBills = tempDataSet.Tables[0].Clone();
                    }
                    // Rows are copied by ItemArray, so every query must give the same columns in
                    // the same order; they do because all use the same select clause builder.
                    foreach (DataRow row in tempDataSet.Tables[0].Rows)
                    {
                        dtQualifyingBills.Rows.Add(row.ItemArray);
                    }
                }
                // The tree is built only when every setup's query succeeded; otherwise no bills
                // are added.
                if (objResult.IsSuccess)
                {
                    objResult += this.LoadQualifyingBillsForDirectDebit(dtQualifyingBills, p_objUser);
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or running the queries becomes an error that
                // carries only its message.
                objResult += new Result(this, (long)CDBMessages.KD_UNEXPECTED_ERR, ResultSeverity.Error, ex.Message);   
            }
            return objResult;
		}

		/// <summary>
		/// Description: Initiate qualifying bills for Direct Debit
		/// Method Signature: LoadQualifyingBillsForDirectDebit(DataTable dtQualifyingBills, IAccessUser p_objUser)
		/// </summary>
		/// <param name="dtQualifyingBills">the bills selected for direct debit</param>
		/// <param name="p_objUser">User information object</param>
		/// <returns>Result object for the status of the operation</returns>
		private Result LoadQualifyingBillsForDirectDebit(DataTable dtQualifyingBills, IAccessUser p_objUser)
		{
			// Builds the extract date, bank account and bill tree in one pass. Existing nodes are
			// found by key, so grouping does not depend on row order, though the ORDER BY decides
			// the order of bills in each bank's list.
			Result objResult = Result.Success;
			if (objResult.IsSuccess && dtQualifyingBills != null && dtQualifyingBills.Rows.Count > 0)
			{
				foreach (DataRow objDataRow in dtQualifyingBills.Rows)
				{
					//One Extract Date holds a set of Direct Debit accounts to be debited
					DateTime dtEDate = m_objDDHelper.ParseDateTimeValue(objDataRow["BILLEXTRACTDATE"]);
					// Keyed by ToShortDateString, so bills with the same date but different times
					// share one node, and the key's text follows the current culture.
					DDRExtractDate objDDExtractDate = m_objDDRunExtractDates[dtEDate.ToShortDateString()];
					if (objDDExtractDate == null)
					{
						objDDExtractDate = new DDRExtractDate(this);
						objDDExtractDate.ExtractDate = dtEDate;
						m_objDDRunExtractDates.Add(objDDExtractDate);
					}

					//One ExtractDate holds a set of Bank Accounts to be Debited
					int nIdentityBankKey = Converter.CastToInt(objDataRow["IDENTITYBANKINGKEY"]);
					// Bank accounts are keyed within one extract date, so the same bank under two
					// dates becomes two nodes.
					DDRBankAccount objDDBankAccount = objDDExtractDate.EDBankAccounts[nIdentityBankKey.ToString()];
					if (objDDBankAccount == null)
					{
						objDDBankAccount = new DDRBankAccount();
						objDDBankAccount.BankAccountKey = nIdentityBankKey;
						objDDExtractDate.EDBankAccounts.Add(objDDBankAccount);
					}

					//Bill type represents the sub divisions in a Direct Debit account to be debited
					int nBillKey = Converter.CastToInt(objDataRow["BILLKEY"]);
					// Bills are not looked up before adding, so a bill key that appears in two
					// rows becomes two entries and is counted twice.
					DDRBill objDDBill = new DDRBill();

					objDDBill.BillKey = nBillKey;
					objDDBill.AccountKey = Converter.CastToInt(objDataRow["ACCOUNTKEY"]);
					objDDBill.AccountNumber = Converter.CastToString(objDataRow["ACCOUNTNUMBER"]);
					objDDBill.BillType = Converter.CastToString(objDataRow["BILLTYPE"]);
					objDDBill.BillTypeKey = Converter.CastToInt(objDataRow["BILLTYPEKEY"]);
					objDDBill.BillDueDate = this.m_objDDHelper.ParseDateTimeValue(objDataRow["DUEDATE"]);
					objDDBill.BillDate = this.m_objDDHelper.ParseDateTimeValue(objDataRow["BILLDATE"]);
					objDDBill.BillAmount = this.m_objDDHelper.ParseDecimalValue(objDataRow["BILLAMOUNT"]);
					objDDBill.BillPrincipalTotalAmount = this.m_objDDHelper.ParseDecimalValue(objDataRow["BILLPRINCIPALTOTALAMOUNT"]);
					// Example: billed 80.00, unbilled -20.00 and deposit 5.00 give 65.00; when the
					// setup does not refresh amounts all three columns are 0.0 and the sum is 0.
					objDDBill.BillUnpaidAmount =
						m_objDDHelper.ParseDecimalValue(objDataRow["RefrUnPaidBilledAmount"]) +
						m_objDDHelper.ParseDecimalValue(objDataRow["RefrUnPaidUnBilledAmount"])+
						m_objDDHelper.ParseDecimalValue(objDataRow["RefrDepositAmount"]);
					// Non-zero only for a setup with refresh on and PRINCIPAL criteria, the only
					// case in which the select clause computes this column.
					objDDBill.BillPrincipalUnpaidAmount = m_objDDHelper.ParseDecimalValue(objDataRow["RefrUnPaidBilledPrnPalAmount"]);
					// Only an exact 'Y' counts; unlike the setup flags there is no upper-casing,
					// so 'y' gives false.
					objDDBill.IsDonationIncluded = (Converter.CastToString(objDataRow["INCLUDEDONATION"]) == "Y"? true: false);
					objDDBill.DonationAmount = this.m_objDDHelper.ParseDecimalValue(objDataRow["DONATIONAMOUNT"]);                    
					objDDBankAccount.Bills.Add(objDDBill);
					// Counted in the shared slot, so every copy of the run data sees the same
					// total.
					this.m_nDDRunBillsCount[0]++;
				}
			}
			this.m_objDDHelper.PublishMethodEnd(Result.Success, "LoadQualifyingBillsForDirectDebit");
			return objResult;
		}

        /// <summary>
        /// This method is used to delete the ACHRecords, the Payments, PaymentBatches bounded to this DDRun,
        /// DirectDebitRunKey back to 1 for BILL
        /// refeshing the DDPreNote status back to P for pending
        /// delete the DDRUN's special file
        /// </summary>
        /// <param name="p_objUser"></param>
        /// <returns></returns>
		private Result ClearLastRun(IAccessUser p_objUser)
		{
			// Steps run in order: pre-note reset, payment and bill clearing, then the run totals;
			// each runs only while the combined result is still a success.
			Result objResult = Result.Success;


            //先将 PreNote 状态置为 Pending，等待下次更新
			if (objResult.IsSuccess && this.DDIsPreNote)
			{
				// Banks are reset only when the setup enables pre-notes, so with pre-notes off the
				// banks this run pre-noted keep its key.
				objResult += this.UpdatePreNoteBankAccounts(p_objUser);
			}

			if (objResult.IsSuccess)
			{
				objResult += this.ClearDirectDebitBills(p_objUser);
			}

			// The run's figures go with the rows they counted, so the tasks' progress adds up the
			// figures of this run alone.
			if (objResult.IsSuccess)
			{
				// The run is loaded fresh by key, because the constructor does not keep its
				// reference.
				IDirectDebitRun objDDRun = ServerApplication.NewComponent<IDirectDebitRun>(p_objUser);
				objDDRun.DirectDebitRunKey = DDRunKey;
				objResult += objDDRun.LoadByKey();
				if (objResult.IsSuccess)
				{
					// Zeros every stored total with the default values, so the next progress count
					// starts from this run's new rows only.
					objDDRun.NumberOfBills = objDDRun.PreNoteBankAccountCount = objDDRun.NumberOfAccounts = objDDRun.NumberOfACHEntries = objDDRun.PaymentBatchCount = NullDefault.IntDefault;
					objDDRun.ACHEntryAmount = NullDefault.DecimalDefault;
					objResult += objDDRun.Update();
					// The task condition names this run's key; the task is saved even when the run
					// update failed, since that update's result is only added to the total.
					objDDRun.Schedule.Task.SetCondition(new DirectDebitRunTaskCondition() { DirectDebitRunKey = DDRunKey });
					objResult += objDDRun.Schedule.Task.Update();
				}
			}
            return objResult;
		}

		private Result UpdatePreNoteBankAccounts(IAccessUser p_objUser)
		{
			// Returns the banks pre-noted by this run to pending with run key 1 and no transmit
			// date, the exact state LoadQualifyingPreNoteBankAccounts selects, so the next load
			// picks them up again.
			Result objResult = Result.Success;
			StringBuilder sbQuery = new StringBuilder();
			this.m_objDDHelper.PublishMethodStart("UpdatePreNoteBankAccounts");
			sbQuery.Append(" UPDATE");
			sbQuery.Append(" RESOURCES.IDENTBANK");
			sbQuery.Append(" SET");
			sbQuery.Append(" DIRECTDEBITSTATUS = 'P'");
			sbQuery.Append(", PRENOTEDDRUNKEY = 1");
			sbQuery.Append(", DIRECTDEBITTRANSMITDATE = NULL");
			sbQuery.Append(" WHERE");
			sbQuery.Append(" PRENOTEDDRUNKEY = " + DDRunKey);

			objResult += this.m_objDDHelper.ExecuteNonSelectQuery(sbQuery.ToString(), p_objUser);

			this.m_objDDHelper.PublishMethodEnd(Result.Success, "UpdatePreNoteBankAccounts");
			return objResult;
		}

		private Result ClearDirectDebitBills(IAccessUser p_objUser)
		{
			Result objResult = Result.Success;
			this.m_objDDHelper.PublishMethodStart(" ClearDirectDebitBills ");
			ArrayList p_arrPayBatchKeys = new ArrayList();

            // 获取出由于DDRun导致的PaymentBatches
            StringBuilder objGetPaymentBatchKeysSQL = new StringBuilder();
            // Post flags are read along with the batch keys so batches already posted, or on their
            // way to posting, can stop the clearing.
            objGetPaymentBatchKeysSQL.Append(" SELECT PAYBATCH.BATCHKEY AS BATCHKEY, PAYBATCH.POSTFLAG AS POSTFLAG");
            objGetPaymentBatchKeysSQL.Append(" FROM BILLING.PAYBATCH PAYBATCH");
            objGetPaymentBatchKeysSQL.Append(" WHERE PAYBATCH.DIRECTDEBITRUNKEY = " + DDRunKey);
            objGetPaymentBatchKeysSQL.Append(" ORDER BY PAYBATCH.BATCHKEY");
            DataSet objPaymentBatchKeys_DataSet = new DataSet();
			objResult += this.m_objDDHelper.ExecuteSelectQuery(objGetPaymentBatchKeysSQL.ToString(), p_objUser, ref objPaymentBatchKeys_DataSet);
			
            // With no batches for this run nothing is deleted here: payments, bill links,
            // exceptions and the ACH file are left as they are.
            if (objResult.IsSuccess && objPaymentBatchKeys_DataSet != null && objPaymentBatchKeys_DataSet.Tables.Count > 0 && objPaymentBatchKeys_DataSet.Tables[0].Rows.Count > 0)
			{
				foreach (DataRow objDataRow in objPaymentBatchKeys_DataSet.Tables[0].Rows)
				{
					// Once a flagged batch adds an error, later rows are skipped, so the key list
					// ends at that batch.
					if (objResult.IsSuccess)
					{
						string po_sPostFlag = NullDefault.StringDefault;
						p_arrPayBatchKeys.Add(Converter.CastToInt(objDataRow["BATCHKEY"]));
						po_sPostFlag = Converter.CastToString(objDataRow["POSTFLAG"]).ToUpper();
						if ((po_sPostFlag.Equals("Y")) || (po_sPostFlag.Equals("S")) || (po_sPostFlag.Equals("I"))) 
						{
                            objResult += new Result(
                                this,
                                (long)CDBMessages.KD_UNEXPECTED_ERR,
                                ResultSeverity.Error,
                                "A PaymentBatch of DirectDebitRun " + DDRunKey +"has been Posted or Selected for posting or being Posted. DirectDebitRun is over.");
						}
					}
				}

                //START TRANSACTION
                string sTranName = "ClearDirectDebitBills";
                // Every delete runs in one named transaction, committed only if all steps reported
                // success and rolled back on failure or exception.
                objResult += p_objUser.BeginTransaction(sTranName);
                if (objResult.IsSuccess)
                {
                    try
                    {
                        objResult += this.DeleteDDPayments(p_arrPayBatchKeys, p_objUser);
                        if (objResult.IsSuccess)
                        {
                            objResult += p_objUser.CommitTransaction(sTranName);
                        }
                        else
                        {
                            objResult += p_objUser.RollBackTransaction(sTranName);
                        }
                    }
                    catch (Exception ex)
                    {
                        objResult += new Result(this, (long)CDBMessages.KD_UNEXPECTED_ERR, ResultSeverity.Error, "Exception: " + ex.Message);
                        objResult += p_objUser.RollBackTransaction(sTranName);
                    }
                }
                //END TRANSACTION
			}

			this.m_objDDHelper.PublishMethodEnd(Result.Success, "ClearDirectDebitBills");
			return objResult;
		}

        /// <summary>
        /// Deletes the payments, payment batches and exceptions of this DDRun and releases its bills
        /// </summary>
        /// <param name="p_nPaymentBatchKeys"></param>
        /// <param name="p_objUser"></param>
        /// <returns></returns>
		private Result DeleteDDPayments(ArrayList p_nPaymentBatchKeys, IAccessUser p_objUser)
		{
			// Deletes the rows that hold payment keys before the payments, then releases the
			// bills, removes exceptions and batches, and finally the ACH file; each step runs only
			// while the result is still a success.
			Result objResult = Result.Success;

			StringBuilder sbSelect = new StringBuilder();
			sbSelect.Append("SELECT");
			sbSelect.Append(" PAYMENT.PAYKEY AS PAYMENTKEY");
			sbSelect.Append(" FROM");
			sbSelect.Append(" BILLING.PAYMENT PAYMENT");
			sbSelect.Append(" WHERE");
			sbSelect.Append(" PAYMENT.BATCHKEY IN ( ");

			// BatchKey is within the scope of the DDRefresh, and is stored in the ArrayList p_nPaymentBatchKeys
			int idx  = 0, count = p_nPaymentBatchKeys.Count;
			for (; idx < count; ++idx)
			{
				int nPaymentBatchKeyTemp = Converter.CastToInt(p_nPaymentBatchKeys[idx]);
				if (idx > 0)
				{
					sbSelect.Append(", ");
				}
				sbSelect.Append(nPaymentBatchKeyTemp);
			}
			sbSelect.Append(" )");

			DataSet objDeleteSpecificBill_DataSet = new DataSet();
			List<int> paymentKeys = new List<int>();
			// First, select the corresponding Payments
			objResult += this.m_objDDHelper.ExecuteSelectQuery(sbSelect.ToString(), p_objUser, ref objDeleteSpecificBill_DataSet);

			if (objResult.IsSuccess && objDeleteSpecificBill_DataSet != null && objDeleteSpecificBill_DataSet.Tables.Count >0 && objDeleteSpecificBill_DataSet.Tables[0].Rows.Count > 0)
			{
				foreach (DataRow objDataRow in objDeleteSpecificBill_DataSet.Tables[0].Rows)
				{
					paymentKeys.Add(Converter.CastToInt(objDataRow["PAYMENTKEY"]));
				}

				// Then, delete the DDPaySpecificBills
				ListPager<int> pager = new ListPager<int>(paymentKeys);
				pager.MaxRecords = ServerApplication.SysConfig.MaxBatchUpdateLimit;
				CDBProvider provider = p_objUser.UsersDefaultProvider;
				foreach (ICollection batch in pager.Batches)
				{
					List<int> batchKeys = new List<int>(batch.Cast<int>());
					string sBatchKeys = string.Join(",", batchKeys.Select(key => key.ToString()).ToArray());

					// Build the Delete DDPaySpecificBills Statement
					string sDeleteSQL = " DELETE BILLING.PAYSPECIFICBILL WHERE PAYMENTKEY IN ( ";
					sDeleteSQL += sBatchKeys;
					sDeleteSQL += " )";

					// Runs through DataServices with the user's default provider rather than
					// through the helper.
					objResult += DataServices.ExecSQLNonSelect(provider, sDeleteSQL, null);
				}

				// Payments are deleted only after every batch of PAYSPECIFICBILL deletes
				// succeeded.
				if (objResult.IsSuccess)
				{
					// Then, delete the DDPayment
					StringBuilder objDdPaymentDeleteSQL = new StringBuilder();
					objDdPaymentDeleteSQL.Append("DELETE");
					objDdPaymentDeleteSQL.Append(" BILLING.PAYMENT");
					objDdPaymentDeleteSQL.Append(" WHERE BATCHKEY IN ( ");

					for (int i = 0, numberOfBatch = p_nPaymentBatchKeys.Count; i < numberOfBatch; ++i)
					{
						int nPaymentBatchKeyTemp = Converter.CastToInt(p_nPaymentBatchKeys[i]);
						if (i > 0)
						{
							objDdPaymentDeleteSQL.Append(", ");
						}
						objDdPaymentDeleteSQL.Append(nPaymentBatchKeyTemp);
					}
					objDdPaymentDeleteSQL.Append(" )");

					objResult += m_objDDHelper.ExecuteNonSelectQuery(objDdPaymentDeleteSQL.ToString(), p_objUser);

					if (!objResult.IsSuccess)
					{
						objResult += new Result(
							this,
							(long)CDBMessages.KD_UNEXPECTED_ERR,
							ResultSeverity.Error,
							"Error occurred while executing the DDPayments Delete Statement in DeleteDDPayments().");
					}
				}
				else
				{
					objResult += new Result(
						this,
						(long)CDBMessages.KD_UNEXPECTED_ERR,
						ResultSeverity.Error,
						"Error occurred while executing the DDPaySpecificBills Delete Statement in DeleteDDPayments().");
				}

                // 最后更新BILL
				if (objResult.IsSuccess)
				{
					// Bills tied to this run go back to run key 1, which the bill where clause
					// accepts as free, so they can be selected again; this step runs only when the
					// batches held payments.
					StringBuilder objUpdateBillDirectDebitRunKeySQL = new StringBuilder();
					objUpdateBillDirectDebitRunKeySQL.Append("UPDATE BILLING.BILL");
					objUpdateBillDirectDebitRunKeySQL.Append(" SET DIRECTDEBITRUNKEY = 1");
					objUpdateBillDirectDebitRunKeySQL.Append(" WHERE DIRECTDEBITRUNKEY = " + DDRunKey );

					objResult += m_objDDHelper.ExecuteNonSelectQuery(objUpdateBillDirectDebitRunKeySQL.ToString(), p_objUser);

					if (!objResult.IsSuccess)
					{
						objResult += new Result(
							this,
							(long)CDBMessages.KD_UNEXPECTED_ERR,
							ResultSeverity.Error,
							"Error occurred while executing the DDBills Update Statement in DeleteDDPayments().");
					}
				}
			}

			// Exceptions and batches are removed even when the batches held no payments.
			if (objResult.IsSuccess)
			{
				//DELETE EXCEPTIONS
				StringBuilder objDdExceptionDeleteSQL = new StringBuilder();
				// Exceptions are matched by RUNKEY equal to this run's key.
				objDdExceptionDeleteSQL.Append("DELETE");
				objDdExceptionDeleteSQL.Append(" CORE_BATCHPROCESSING.USEREXCEPTION");
				objDdExceptionDeleteSQL.Append(" WHERE RUNKEY="+DDRunKey);

                objResult += m_objDDHelper.ExecuteNonSelectQuery(objDdExceptionDeleteSQL.ToString(), p_objUser);

				if (!objResult.IsSuccess)
				{
					objResult += new Result(
						this,
						(long)CDBMessages.KD_UNEXPECTED_ERR,
						ResultSeverity.Error,
						"Error occurred while executing the DDExceptions Delete Statement in DeleteDDPayments().");
				}
			}

			if (objResult.IsSuccess)
			{
				//DELETE PAYMENTBATCHES
				StringBuilder objDdPaymentBatchDeleteSQL = new StringBuilder();
				objDdPaymentBatchDeleteSQL.Append(" DELETE ");
				objDdPaymentBatchDeleteSQL.Append(" BILLING.PAYBATCH");
				objDdPaymentBatchDeleteSQL.Append(" WHERE BATCHKEY IN ( ");

				// Uses the same key list as the payment delete, which still holds every key
				// collected by ClearDirectDebitBills.
				for (int i = 0, numberOfBatch = p_nPaymentBatchKeys.Count; i < numberOfBatch; ++i)
				{
					int paymentBatchKeyTemp = Converter.CastToInt(p_nPaymentBatchKeys[i]);
					if (i > 0)
					{
						objDdPaymentBatchDeleteSQL.Append(",");
					}
					objDdPaymentBatchDeleteSQL.Append(paymentBatchKeyTemp);
				}

				objDdPaymentBatchDeleteSQL.Append(")");

				// finally, delete the DDPaymentBatch Records in DDRefresh
                objResult += m_objDDHelper.ExecuteNonSelectQuery(objDdPaymentBatchDeleteSQL.ToString(), p_objUser);

				if (!objResult.IsSuccess)
				{
					objResult += new Result(
						this,
						(long)CDBMessages.KD_UNEXPECTED_ERR,
						ResultSeverity.Error,
						"Error occurred while executing the DDPaymentBatches Delete Statement in DeleteDDPayments().");
				}
			}

            // The path joins directory and name with a backslash, e.g. directory out and run 42
            // give out\DD_42.Txt; a missing file is simply skipped.
            if (objResult.IsSuccess && System.IO.File.Exists(this.DDAchOutputDirectory + "\\" + this.DDAchFileName))
			{
				System.IO.File.Delete(this.DDAchOutputDirectory + "\\" + this.DDAchFileName);
			}

            return objResult;
        }

		private string GetDDRunBills_SelectClause(IAccessUser p_objUser, IBillTypeDirectDebitSetup billTypeDDSetup)
		{
			StringBuilder sbSelect;
			sbSelect = new StringBuilder();
			Dialect objCommonDialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
			m_objDDHelper.PublishMethodStart(" GetDDRunBills_SelectClause ");
			// These aliases are the names the row loader reads, so renaming one breaks
			// LoadQualifyingBillsForDirectDebit(DataTable, IAccessUser).
			sbSelect.Append(" SELECT  ");
			sbSelect.Append(" BILL.EXTRACTDATE AS BILLEXTRACTDATE");
			sbSelect.Append(", BILL.BILLKEY AS BILLKEY");
			sbSelect.Append(", BILL.BILLTYPEKEY AS BILLTYPEKEY");
			sbSelect.Append(", BILL.ACCOUNTKEY AS ACCOUNTKEY");
			sbSelect.Append(", ACCOUNTDIRECTDEBIT.IDENTITYBANKINGKEY AS IDENTITYBANKINGKEY");
			sbSelect.Append(", ACCOUNTDIRECTDEBIT.DONATEFLAG AS INCLUDEDONATION");
			sbSelect.Append(", ACCOUNTDIRECTDEBIT.DONATIONAMOUNT AS DONATIONAMOUNT");
			sbSelect.Append(", BILL.DUEDATE AS DUEDATE");
			sbSelect.Append(", BILL.BILLDATE AS BILLDATE");
			sbSelect.Append(", BILL.PRINCIPALTOTALAMOUNT AS BILLPRINCIPALTOTALAMOUNT");
			sbSelect.Append(", BILL.BILLAMT AS BILLAMOUNT");
			sbSelect.Append(", ACCOUNT.ACCOUNTNUMBER AS ACCOUNTNUMBER");
			sbSelect.Append(", BILLTYPE.BILLTYPE AS BILLTYPE , ");
			// Four computed amounts follow. With refresh on and criteria other than PRINCIPAL,
			// billed, unbilled and deposit are computed; with refresh on and PRINCIPAL only the
			// principal amount is; with refresh off all four are 0.0.
			sbSelect.Append(" ( ");
			if (billTypeDDSetup.RefreshExtractAmount && !( billTypeDDSetup.ExtractAmountCriteria.ToUpper().Equals("PRINCIPAL")  ))
			{
				sbSelect.Append(this.GetInnerSelect(p_objUser, billTypeDDSetup, true,true,false));
			}
			else
			{
				sbSelect.Append(" 0.0  ");
			}
			sbSelect.Append(" ) AS RefrUnPaidBilledAmount, ");
			
			sbSelect.Append(" ( ");
			// 如果是「本金」这个选项，那么下面都会被执行
			if (billTypeDDSetup.RefreshExtractAmount && billTypeDDSetup.ExtractAmountCriteria.ToUpper().Equals("PRINCIPAL"))
			{
				// Billed transactions limited to the outer row's own bill and to the principal
				// designator list.
				sbSelect.Append(this.GetInnerSelect(p_objUser, billTypeDDSetup, true,true,true));
			}
			else
			{
				sbSelect.Append(" 0.0  ");
			}
			sbSelect.Append(" ) AS RefrUnPaidBilledPrnPalAmount, ");
			
			sbSelect.Append(" ( ");
			if (billTypeDDSetup.RefreshExtractAmount && !( billTypeDDSetup.ExtractAmountCriteria.ToUpper().Equals("PRINCIPAL")  ))
			{
				// Unbilled amounts come from account transactions tied to adjustments and payments
				// instead of line items.
				sbSelect.Append(this.GetInnerSelect(p_objUser, billTypeDDSetup, false, true,false));
			}
			else
			{
				sbSelect.Append(" 0.0  ");
			}
			sbSelect.Append(" ) AS RefrUnPaidUnBilledAmount, ");

			sbSelect.Append(" ( ");
			if (billTypeDDSetup.RefreshExtractAmount && !( billTypeDDSetup.ExtractAmountCriteria.ToUpper().Equals("PRINCIPAL")  ))
			{
				sbSelect.Append(" SELECT  ");
				// Sums the account's DEPTRAN amounts dated up to now, with the vendor's null
				// function from the helper turning an empty sum into 0.0; it refers to the outer
				// ACCOUNT alias.
				sbSelect.Append(this.m_objDDHelper.GetNullFunctionByPlatformVendor(p_objUser.GetProvider().PlatformVendor));
				sbSelect.Append("    (SUM(TranAmt), 0.0) As UnPaidDepositAmount   " );
				sbSelect.Append(" from ");
				sbSelect.Append("    Billing.DEPTRAN A      " );
				sbSelect.Append(" Where " );
				sbSelect.Append("    A.AccountKey = ACCOUNT.AccountKey " );
				if (p_objUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
					sbSelect.Append("  AND  A.TRANDTTM <= sysdate    ");
				else
					sbSelect.Append("  AND  A.TRANDTTM <= getdate()    ");
			}
			else
			{
				// 此处不可以取消,若cancel，下方会出错
				sbSelect.Append(" 0.0  ");
			}
			// Each computed column is emitted as either a subquery or 0.0, because the loader
			// reads all four by name.
			sbSelect.Append(" ) AS RefrDepositAmount ");

			this.m_objDDHelper.PublishMethodEnd(Result.Success, "GetDDRunBills_SelectClause");
			return sbSelect.ToString();
		}

		private string GetInnerSelect(IAccessUser p_objUser, IBillTypeDirectDebitSetup billTypeDDSetup, bool billed, bool billTypeOnly, bool principalOnly)
		{
			// Builds a correlated sum of ACCTTRAN amounts for the outer ACCOUNT row. Example:
			// billed true, billTypeOnly true and principalOnly false give a join to line items and
			// bills, line item key above 1, pend type and reverse flag N, the setup's bill type,
			// and a transaction date up to now.
			string innerSelect = NullDefault.StringDefault;
			StringBuilder sbSelect=new StringBuilder();
			Dialect objCommonDialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
			sbSelect.Append(" SELECT  ");
			sbSelect.Append(this.m_objDDHelper.GetNullFunctionByPlatformVendor(p_objUser.GetProvider().PlatformVendor));
			sbSelect.Append("    ( SUM( TranAmt ), 0.0)  " );
			sbSelect.Append(" FROM " );
			sbSelect.Append("     Billing.ACCTTRAN A      " );
			// Billed sums go through line items to bills; unbilled sums go through adjustments and
			// payments.
			if(billed)
			{
				sbSelect.Append(" INNER JOIN BILLING.LINEITEM B ON A.LINEITEMKEY = B.LINEITEMKEY   ");
				sbSelect.Append(" INNER JOIN BILLING.BILL C ON B.BILLKEY = C.BILLKEY ");
			}
			else
			{
				sbSelect.Append(" INNER JOIN BILLING.ADJUSTMENT B ON B.ADJUSTMENTKEY = A.ADJUSTMENTKEY   ");
				sbSelect.Append(" INNER JOIN BILLING.PAYMENT C ON C.PAYKEY = A.PAYKEY   ");
			}
			sbSelect.Append(" WHERE ");
			// Refers to the outer query's ACCOUNT, so the text is valid only inside a query built
			// with GetDDRunBills_FromClause("ACCOUNT").
			sbSelect.Append("    A.AccountKey = ACCOUNT.AccountKey AND ");
			if(billed)
			{
				sbSelect.Append("    A.LineItemkey > 1 AND ");
				if(principalOnly)
				{
					// Ties the sum to the outer BILL row, so each bill gets its own principal
					// amount rather than the account's total.
					sbSelect.Append("    B.BILLKEY = BILL.BILLKEY    AND ");
				}
				// Every condition ends with AND, so the closing date test below completes the
				// clause in every branch.
				sbSelect.Append(
					objCommonDialect.RenderUpperExpression(" B.PENDTYPE", "'N'") +
					" AND " +
					objCommonDialect.RenderUpperExpression(" C.ReverseFlag", "'N'") +
					" AND " );
				if(billTypeOnly)
				{
					sbSelect.Append("   C.BillTypekey = " + billTypeDDSetup.BillType.BillTypeKey  + " AND " );
				}                                               
			}
			else
			{
				// Unbilled transactions have line item key 1 and match the setup's bill type, or
				// 1, on either the adjustment or the payment.
				sbSelect.Append("    A.LineItemkey = 1 AND ");
				sbSelect.Append("( ( B.BillTypeKey = " + billTypeDDSetup.BillType.BillTypeKey + " OR B.BillTypeKey = 1 )" +
					" OR ( C.BillType = " + billTypeDDSetup.BillType.BillTypeKey + " OR C.BillType = 1 ) ) AND " );
			}
			if(principalOnly)
			{
				// Principal sums count only the listed TransactionDesignator codes.
				sbSelect.Append("     A.TransactionDesignator in( 10,11,4 ) AND  ");
			}
			// The cut-off is the database's current time: sysdate on Oracle, getdate() otherwise.
			if (p_objUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
				sbSelect.Append("    A.TRANDATE <= sysdate    ");
			else
				sbSelect.Append("    A.TRANDATE <= getdate()    ");
			innerSelect = sbSelect.ToString();
			return innerSelect;
		}

		private string GetDDRunBills_SelectClauseWithMax()
		{
			StringBuilder sbSelect;
			sbSelect = new StringBuilder();
			// Produces the select list of the inner queries: the highest bill key in each account
			// and bill type group made by GetDDRunBills_GroupByClause.
			m_objDDHelper.PublishMethodStart(" GetDDRunBills_SelectClauseWithMax ");
			sbSelect.Append(" SELECT ");
			sbSelect.Append(" Max(BILL.BILLKEY) AS BILLKEY ");
			m_objDDHelper.PublishMethodEnd(Result.Success, "GetDDRunBills_SelectClauseWithMax");
			return sbSelect.ToString();
		}


        // accountAlias用来指定ACCOUNT在FROM结果集中的“身份”
        // 当查询语句出现两个ACCOUNT时（即使仅仅作为子查询，也不允许）
        // 如果不指明某个ACCOUNT的Alias，会导致verify时成功， 执行时报错
		private string GetDDRunBills_FromClause(string accountAlias)
		{

			StringBuilder sbSelect = new StringBuilder();
			m_objDDHelper.PublishMethodStart(" GetDDRunBills_FromClause ");
			// BILL, BILLTYPE, ACCOUNTDIRECTDEBIT and IDENTBANK keep the same alias in inner and
			// outer queries, so inside a subquery they mean the inner rows, while the outer
			// ACCOUNT stays reachable under its own name.
			sbSelect.Append(" FROM BILLING.BILL BILL");
			sbSelect.Append(" INNER JOIN BILLING.BILLTYPE BILLTYPE ON BILLTYPE.BILLTYPEKEY = BILL.BILLTYPEKEY");
            sbSelect.Append(" INNER JOIN BILLING.ACCOUNT  ");
            sbSelect.Append(accountAlias);
            sbSelect.Append("  ON ");
            sbSelect.Append(accountAlias);
            sbSelect.Append(".ACCOUNTKEY = BILL.ACCOUNTKEY  ");
			sbSelect.Append(" INNER JOIN BILLING.ACCOUNTDIRECTDEBIT ACCOUNTDIRECTDEBIT ON ACCOUNTDIRECTDEBIT.ACCOUNTKEY = ");
            sbSelect.Append(accountAlias);
            sbSelect.Append(".ACCOUNTKEY ");
			// IDENTBANK is joined so the where clause can test the bank's status and its effective
			// and expire dates.
			sbSelect.Append(" INNER JOIN RESOURCES.IDENTBANK IDENTBANK ON IDENTBANK.IDENTBANKKEY = ACCOUNTDIRECTDEBIT.IDENTITYBANKINGKEY");
			// Joined without an alias; it drops bills whose type has no setup row and repeats a
			// bill once for each matching setup row.
			sbSelect.Append(" INNER JOIN BILLING.BILLTYPEDIRECTDEBITSETUP ON BILL.BILLTYPEKEY = BILLTYPEDIRECTDEBITSETUP.BILLTYPEKEY");
			m_objDDHelper.PublishMethodEnd(Result.Success, "GetDDRunBills_FromClause");
			return sbSelect.ToString();
		}

		private string GetDDRunBills_WhereClause(IBillTypeDirectDebitSetup billTypeDDSetup, int billTypeKey, bool bIncludeNonDD, TypeofBill p_enTypeofBill, PlatformVendor p_enVendor,
			bool principalMax, bool innerQuery)
		{
			StringBuilder sbSelect;
			sbSelect = new StringBuilder();
			// Builds the shared bill filter; the flags choose the paid status test, the run key
			// test and which account alias the billing cycle test names.
			m_objDDHelper.PublishMethodStart("GetDDRunBills_WhereClause","Vendor="+p_enVendor);
			sbSelect.Append(" WHERE ");
			// Posted and not reversed bills only, compared through the Dialect property set in the
			// constructor.
			sbSelect.Append(Dialect.RenderUpperExpression("BILL.POSTEDFLAG", "'Y'") + " AND ");
			sbSelect.Append(Dialect.RenderUpperExpression("BILL.REVERSEFLAG", "'N'") + " " );
			// A key of 1 or less adds no bill type filter.
			if (billTypeKey > 1)
			{
				sbSelect.Append(" AND BILL.BILLTYPEKEY = " + billTypeKey);
			}
			// UnBilled tests PAIDSTAT 'N', Billed tests 'Y', and All adds no paid status test.
			if (p_enTypeofBill == TypeofBill.UnBilled)
			{
				sbSelect.Append(" AND " +
					Dialect.RenderUpperExpression("BILL.PAIDSTAT", "'N'") +
					" " );
			}
			else if (p_enTypeofBill == TypeofBill.Billed)
			{
				sbSelect.Append(" AND " +
					Dialect.RenderUpperExpression("BILL.PAIDSTAT", "'Y'") +
					" " );
			}
			if (principalMax)
			{
				// With principalMax the query must sit inside one that defines ACCOUNT; it keeps
				// bills already in a run or paid, which are the ones whose maximum key bounds the
				// principal selection.
				sbSelect.Append(" AND ACCOUNT.AccountKey=AccountINNER.AccountKey AND (BILL.DIRECTDEBITRUNKEY > 1 OR " +
					Dialect.RenderUpperExpression("BILL.PAIDSTAT", "'Y'") + " ) ");
			}
			else if (bIncludeNonDD)
			{
				// Outer queries keep only bills in no run (null or key 1); the inner query of
				// other criteria sets neither flag, so bills already in a run still count there
				// toward the maximum.
				sbSelect.Append(" AND ( BILL.DIRECTDEBITRUNKEY IS NULL OR BILL.DIRECTDEBITRUNKEY = 1)");
			}
			// The bank must be in status 'A', compared as stored, without upper-casing.
			sbSelect.Append(" AND IDENTBANK.DIRECTDEBITSTATUS = 'A'");
			sbSelect.Append(" AND BILL.EXTRACTDATE IS NOT NULL");
			sbSelect.Append(" AND ACCOUNTDIRECTDEBIT.EFFECTIVEDATE IS NOT NULL");
			// The extract date must fall on or after both the mandate's effective date and its
			// transmit date, and neither date may be null.
			sbSelect.Append(" AND BILL.EXTRACTDATE >= ACCOUNTDIRECTDEBIT.EFFECTIVEDATE");
			sbSelect.Append(" AND ACCOUNTDIRECTDEBIT.TRANSMITDATE IS NOT NULL");
			sbSelect.Append(" AND BILL.EXTRACTDATE >= ACCOUNTDIRECTDEBIT.TRANSMITDATE");
            // The mandate must not have expired as of @TranDate, which the caller binds to the
            // current server date.
            sbSelect.Append(" AND ( ACCOUNTDIRECTDEBIT.EXPIREDATE IS NULL OR ACCOUNTDIRECTDEBIT.EXPIREDATE >= @TranDate  )");

			// Bank dates bound the extract date: on or after the effective date and strictly
			// before the expire date, with null meaning unbounded.
			sbSelect.Append(" AND ( IDENTBANK.EFFDATE IS NULL OR BILL.EXTRACTDATE >= IDENTBANK.EFFDATE )");
			sbSelect.Append(" AND ( IDENTBANK.EXPDATE IS NULL OR BILL.EXTRACTDATE < IDENTBANK.EXPDATE )");
			// Run-level filters come on top of the setup's bill type; e.g. setup type 4 with run
			// type 3 writes both tests, so no bill can match.
			if (DDRunBillRunKey > 1)
			{
				sbSelect.Append(" AND BILL.BILLRUNKEY = " + DDRunBillRunKey);
			}
			if (DDRunBillTypeKey > 1)
			{
				sbSelect.Append(" AND BILL.BILLTYPEKEY = " + DDRunBillTypeKey);
			}
			if (DDRunBillingCycle.Trim() != NullDefault.StringDefault)
			{
				// The inner query has to name AccountINNER, because in it ACCOUNT refers to the
				// outer row.
				if(innerQuery)
				{
					if (p_enVendor == PlatformVendor.Oracle)
						sbSelect.Append(" AND "+ Dialect.RenderUpperExpression("AccountINNER.BILLINGCYCLE", "@BillingCycle"));
					else
						sbSelect.Append(" AND AccountINNER.BILLINGCYCLE = @BillingCycle");
				}
				else
				{
					if (p_enVendor == PlatformVendor.Oracle)
						sbSelect.Append(" AND "+ Dialect.RenderUpperExpression("ACCOUNT.BILLINGCYCLE", "@BillingCycle"));
					else
						sbSelect.Append(" AND ACCOUNT.BILLINGCYCLE = @BillingCycle");
				}
			}
			if (DDRunExtractThroughDate != NullDefault.DateTimeDefault)
			{
                // Written only when the run has an extract-through date, the same test the caller
                // uses to bind the parameter.
                sbSelect.Append(" AND BILL.EXTRACTDATE <= @ExtractThroughDate ");
			}
			m_objDDHelper.PublishMethodEnd(Result.Success, "GetDDRunBills_WhereClause");
			return sbSelect.ToString();
		}

		private string GetDDRunBills_OrderByClause()
		{
			// Sorts the same way the tree nests, extract date and then bank, with bill type,
			// account, bill date and bill key fixing the order of each bank's bills.
			StringBuilder sbSelect;
			sbSelect = new StringBuilder();
			m_objDDHelper.PublishMethodStart(" GetDDRunBills_OrderByClause ");
			sbSelect.Append(" ORDER BY");
			sbSelect.Append(" BILL.EXTRACTDATE");
			sbSelect.Append(", ACCOUNTDIRECTDEBIT.IDENTITYBANKINGKEY");
			sbSelect.Append(", BILL.BILLTYPEKEY");
			sbSelect.Append(", BILL.ACCOUNTKEY");
			sbSelect.Append(", BILL.BILLDATE");
			sbSelect.Append(", BILL.BILLKEY");
			m_objDDHelper.PublishMethodEnd(Result.Success, "GetDDRunBills_OrderByClause");
			return sbSelect.ToString();
		}

		private string GetDDRunBills_GroupByClause(string accountAlias)
		{
			// One group per account and bill type; the alias must be the one given to
			// GetDDRunBills_FromClause in the same query, e.g. ACCOUNTINNER.
			StringBuilder sbSelect;
			sbSelect = new StringBuilder();
			m_objDDHelper.PublishMethodStart(" GetDDRunBills_GroupByClause ");
            sbSelect.Append(" GROUP BY "); 
            sbSelect.Append(accountAlias);
            sbSelect.Append(".ACCOUNTKEY,BILL.BILLTYPEKEY ");
			m_objDDHelper.PublishMethodEnd(Result.Success, "GetDDRunBills_GroupByClause");
			return sbSelect.ToString();
		}

		private string CheckPlatformVendor(IAccessUser p_objUser)
		{
			// SQL Server gives ISNULL and Oracle gives NVL; any other vendor gets
			// NullDefault.StringDefault.
			string sAllowNull = NullDefault.StringDefault;
			if (p_objUser.GetProvider().PlatformVendor == PlatformVendor.MSSQL)
			{
				sAllowNull = "ISNULL";
			}
			else if (p_objUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
			{
				sAllowNull = "NVL";
			}
			return sAllowNull;
		}


		public Result GetPaymentBatchKeys(ref ArrayList p_alPaymentBatchKeys, IAccessUser p_objUser)
		{
			// Appends this run's batch keys in ascending order to the caller's list without
			// clearing it first; unlike ClearDirectDebitBills it does not look at post flags.
			Result objResult = Result.Success;
			StringBuilder objQuerySB = new StringBuilder();
			DataSet objDataSet = new DataSet();

			objQuerySB.Append("SELECT");
			objQuerySB.Append(" PAYBATCH.BATCHKEY AS BATCHKEY");
			objQuerySB.Append(" FROM BILLING.PAYBATCH PAYBATCH");
			objQuerySB.Append(" WHERE");
			objQuerySB.Append(" PAYBATCH.DIRECTDEBITRUNKEY = " + this.DDRunKey);
			objQuerySB.Append(" ORDER BY PAYBATCH.BATCHKEY");

            // Runs through DataServices with the user's provider instead of the helper.
            objResult += DataServices.ExecSQL(p_objUser.GetProvider(), objQuerySB.ToString(), null, out objDataSet);

            if (objResult.IsSuccess && objDataSet != null && objDataSet.Tables.Count > 0 && objDataSet.Tables[0].Rows.Count > 0)
			{
				try
				{
					foreach (DataRow objDataRow in objDataSet.Tables[0].Rows)
					{
						p_alPaymentBatchKeys.Add(Converter.CastToInt(objDataRow["BATCHKEY"]));
					}
				}
				catch (Exception ex)
				{
					// A conversion failure leaves the keys already added in the caller's list and
					// reports the exception in the result.
					objResult += new Result(
						this,
						(long)CDBMessages.KD_UNEXPECTED_ERR,
						ResultSeverity.Error,
						"Error occurred in GetPaymentBatchKeys",
						ex);
				}
			}
			return objResult;
		}
		#endregion
	}
}
