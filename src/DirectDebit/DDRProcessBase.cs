/*
 * Runs the shared steps of a direct debit run. Subclasses supply the run data and the start and
 * finalize logic. Candidate bills are first shaped in memory: ProcessDDBillType works out each
 * bill's debit amount, applies the bill type maximum and user exceptions, and groups bills into
 * payments under bill types and billing accounts. ProcessDDBankAccount then applies the bank
 * account minimum and maximum, and ProcessDDExtractDate rolls the planned totals up to each
 * extract date. SaveBankAccountsToDirectDebit then persists one extract date: it creates the
 * payment batch in a locked transaction, writes payments and bill marks one bank account per
 * transaction, and finally updates or deletes the batch row. Every step reads and changes the same
 * run data object and the login user's transaction, and some sections are serialized by a static
 * lock shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Core.Security;
using Welririx.Core.BatchProcessing;
using Welririx.Core.AccessControl;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    /// <summary>
    /// DDRProcessBase
    /// </summary>
    public abstract class DDRProcessBase
    {
        #region Public Constants

        public const string UTILITY_PROCESS = "Utility Process";
        public const string CDR_PROCESS = "CDR Process";
        public const bool DEBUG_MODE = true;

        #endregion 

        #region Private Variables

        /// <summary>
        /// Static, so it is one lock for every instance in the process. It serializes payment batch
        /// and source creation, the decrement of the run's bill count in WriteOutException, and
        /// every write to the PAYBATCH row in UpdateExtractDatePaymentBatch.
        /// </summary>
        private static object _sync = new object();
        private DateTime m_dtInitialization = NullDefault.DateTimeDefault;
        /// <summary>
        /// Created in the constructor. Used both to publish start and end progress messages and to
        /// execute the non-select SQL statements built in this class.
        /// </summary>
        DDRProcessHelper m_objHelper;
        /// <summary>
        /// Supplies the database provider, which gives PlatformVendor and Dialect, and owns the
        /// Begin, Commit and RollBack transaction calls. It must be set before any SQL is built or
        /// any transaction is started.
        /// </summary>
        IAccessUser m_objLoginUser;
        bool m_bRecurring;

        /// <summary>
        /// Starts at 1. CreateExtractDateDDPayments overwrites it with the key of the account whose
        /// payment failed, so callers can read it after a failed batch.
        /// </summary>
        private int m_FailedAccount = 1;

        /// <summary>
        /// Cache for PaymentMethod. While it still equals NullDefault.StringDefault, the
        /// configuration has not supplied a value yet.
        /// </summary>
        private string m_sMethod = NullDefault.StringDefault;

        #endregion 

        #region Public Events

        /// <summary>
        /// Raised by SavePaymentsOnBatch each time the number of bank accounts processed since the
        /// last flush reaches commitNumber, right after the batch row has been updated and before
        /// the run counters are reset.
        /// </summary>
        public EventHandler<EventArgs> BatchCompleted;

        #endregion 

        #region Public Properties

        /// <summary>
        /// Nearly every method below reads and changes this object's counters and collections, so
        /// the subclass must return a loaded, non-null instance before those methods run.
        /// </summary>
        public abstract DDRProcessDataBase DDRunProcessData { get; }

        public IAccessUser DDRunLoginUser
        {
            get { return m_objLoginUser; }
            set { m_objLoginUser = value; }
        }

		/// <summary>
		/// gets the recurring flag
		/// </summary>
		public bool IsRecurring
		{
			get { return m_bRecurring; }
		}

		/// <summary>
		/// gets the platform vendor
		/// </summary>
		public PlatformVendor PlatformVendor
		{
			// Goes through the login user's provider. It is read while SQL text is built, to add
			// Oracle sequence columns.
			get { return m_objLoginUser.GetProvider().PlatformVendor; }
		}

        /// <summary>
        /// gets the dialect
        /// </summary>
        protected Dialect Dialect
        {
            // Used to render vendor-specific SQL expressions, such as the upper-case comparison on
            // LINEITEM.PAIDSTAT.
            get { return m_objLoginUser.GetProvider().Dialect; }
        }

        /// <summary>
        /// 
        /// used to assign the account pk upon failure so that new login user can be assigned to the main object and can be rollbacked
        /// 
        /// </summary>
        public int FailedAccount
        {
            get { return m_FailedAccount; }
        }

        public string PaymentMethod
        {
            get
            {
                // The lookup runs only until a value is found. If no configured type matches, the
                // field stays at its default and the configuration is searched again on every
                // read.
                if (m_sMethod == NullDefault.StringDefault)
                {
                    // Reads the "Billing" configuration section and looks up the
                    // "AllPaymentMethod" type list inside it.
                    Welririx.Core.ConfigurationNew.Derived.Billing.BillingConfig config =
                        (Welririx.Core.ConfigurationNew.Derived.Billing.BillingConfig)
                            ServerApplication.ConfigContext.GetConfig("Billing");

                    Welririx.Core.ConfigurationNew.Derived.Billing.TypesConfigElement paymentMethod =
                        config.Config.Items.GetTypesElement("AllPaymentMethod");

                    foreach (Welririx.Core.ConfigurationNew.Derived.Billing.TypeConfigElement elem in paymentMethod.Types)
                    {
                        // The ID is upper-cased before the comparison, so an element whose ID is
                        // "Direct Debit" or "direct debit" also matches. The first match wins.
                        if (elem.ID.ToUpper().Equals("DIRECT DEBIT"))
                        {
                            m_sMethod = elem.Value;
                            break;
                        }
                    }
                }

                return m_sMethod;
            }
        }

        #endregion 

		/// <summary>
		/// constructor
		/// </summary>
        public DDRProcessBase(IAccessUser p_objLoginUser, bool p_bRecurring)
        {
            // The helper is named after this base class, whatever the concrete subclass is.
            m_objHelper = new DDRProcessHelper("DDRProcessBase");
            m_objLoginUser = p_objLoginUser;
			m_bRecurring = p_bRecurring;
		}

        #region Virtual Functions

        public abstract Result StartDirectDebitRun();
        public abstract Result FinalizeDirectDebitRun();

        public abstract DDRProcessBase Clone(IDirectDebitRun clonedRun);

        /// <summary>
        /// Hook for subclasses. The base version does nothing and returns success.
        /// </summary>
        protected virtual Result InitializeDDRun()
        {
            Result result = Result.Success;

            return result;
        }

        /// <summary>
        /// Hook for subclasses. The base version does nothing and returns success.
        /// </summary>
        protected virtual Result InitializeDDRunOver()
        {
            Result result = Result.Success;

            return result;
        }

        protected virtual Result LoadGlobalSetup()
        {
            Result result = Result.Success;

            m_objHelper.PublishMethodStart("LoadGlobalSetup");
            // Results are combined with +=, so a failure from the run data's load is carried into
            // the returned result and into the end message.
            result += DDRunProcessData.LoadGlobalSetup(DDRunLoginUser);
            m_objHelper.PublishMethodEnd(result, "LoadGlobalSetup");

            return result;
        }

        protected virtual Result LoadRunData()
        {
            Result result = Result.Success;

            m_objHelper.PublishMethodStart("Load");
            // Delegates to the run data, using the current login user. The result is published
            // between the start and end messages labelled "Load".
            result += DDRunProcessData.LoadRunData(DDRunLoginUser);
            m_objHelper.PublishMethodEnd(result, "Load");

            return result;
        }

        /// <summary>
        /// Empties the pre-note accounts, extract dates, accounts and debited-accounts collections
        /// of the run data, skipping any that are null. The returned result is always success.
        /// </summary>
        protected virtual Result ProcessFinalize(Result p_ProcessResult)
        {
            Result result = Result.Success;

            m_objHelper.PublishMethodStart("ProcessFinalize");

            if (DDRunProcessData.DDRunPreNoteBankAccounts != null)
            {
                DDRunProcessData.DDRunPreNoteBankAccounts.Clear();
            }

            if (DDRunProcessData.DDRunExtractDates != null)
            {
                DDRunProcessData.DDRunExtractDates.Clear();
            }

            if(DDRunProcessData.DDRunAccounts != null)
            {
                DDRunProcessData.DDRunAccounts.Clear();
            }

            if (DDRunProcessData.DDRunAccountsDebited != null)
            {
                DDRunProcessData.DDRunAccountsDebited.Clear();
            }

            m_objHelper.PublishMethodEnd(result, "ProcessFinalize");

            return result;
        }

        #endregion

        #region PreNote Nested Functions

        public virtual Result ProcessPreNoteBankAccount(DDRPreNoteBankAccount p_objQualifiedDDPreNoteBankAccount)
        {
            Result result = Result.Success;

            try
            {
                // Stamps the account with this run's key and with status "A" before it is saved.
                p_objQualifiedDDPreNoteBankAccount.PreNoteDDRunKey = DDRunProcessData.DDRunKey;
                p_objQualifiedDDPreNoteBankAccount.PreNoteStatus = "A";
                // Both dates count from the run start. With a pre-note setting of 3 days and an
                // extract setting of 5, the transmit date is three days after the run start and
                // the ACH extract date is five days after it.
                p_objQualifiedDDPreNoteBankAccount.TransmitDate = DDRunProcessData.DDRunStartDateTime.AddDays(DDRunProcessData.DDPreNoteNumberOfDays);
                p_objQualifiedDDPreNoteBankAccount.PreNoteACHExtractDate = DDRunProcessData.DDRunStartDateTime.AddDays(DDRunProcessData.DDPreNoteExtractDateDays);

                // SavePreNoteBankAccounts writes only accounts whose Exception is None. An account
                // that already carries an exception returns success here without any SQL.
                result += SavePreNoteBankAccounts(p_objQualifiedDDPreNoteBankAccount);

                // The ACH entry and pre-noted bank counters grow only when the save succeeded.
                if (result.IsSuccess)
                {
                    DDRunProcessData.DDACHEntriesCount++;
                    DDRunProcessData.DDRunBanksPreNoted++;
                }
                else
                {
                    // A failed save does not fail the run. The account is tagged with a System
                    // exception and the result is reset to success. Only a thrown exception
                    // produces a Severe result.
                    p_objQualifiedDDPreNoteBankAccount.Exception = DDRExceptionType.System;
                    result = Result.Success;
                }
            }
            catch (Exception exception)
            {
                result += new Result(this, 1, ResultSeverity.Severe, exception);
            }

            return result;
        }

        public virtual Result SavePreNoteBankAccounts(DDRPreNoteBankAccount p_objBankAccount)
        {
            Result result = Result.Success;

            m_objHelper.PublishMethodStart(" SavePreNoteBankAccounts ");

            // Only accounts without an exception reach the database.
            if (p_objBankAccount.Exception == DDRExceptionType.None)
            {
                StringBuilder strSQL = new StringBuilder();

                // The transmit date and the status go in as parameters. The run key and the bank
                // account key are added to the SQL text as numbers.
                DBParameter paramTransmitDate = new DBParameter("@TransmitDate", p_objBankAccount.TransmitDate, System.Data.DbType.DateTime);
                DBParameter paramStatus = new DBParameter("@DirectDebitStatus", p_objBankAccount.PreNoteStatus, System.Data.DbType.String);
                DBParameterCollection dbParameterCollection = new DBParameterCollection(){paramTransmitDate, paramStatus};

                strSQL.Append(" UPDATE RESOURCES.IDENTBANK SET PRENOTEDDRUNKEY = " + p_objBankAccount.PreNoteDDRunKey);
                strSQL.Append(" ,DIRECTDEBITSTATUS = @DirectDebitStatus ");
                strSQL.Append(" ,DIRECTDEBITTRANSMITDATE = @TransmitDate ");
                strSQL.Append(" WHERE IDENTBANKKEY = " + p_objBankAccount.BankAccountKey);

                // Runs against the login user held by this instance.
                result += m_objHelper.ExecuteNonSelectQuery(strSQL.ToString(), dbParameterCollection, m_objLoginUser);
            }

            m_objHelper.PublishMethodEnd(result, "SavePreNoteBankAccounts");

            return result;
        }

        #endregion

        #region Debit Nested Functions

        public Result SaveBankAccountsToDirectDebit(DateTime p_dtExtractDate, int commitNumber)
        {
            Result result = Result.Success;

            // Takes one reference to the run data and uses it throughout, so the same instance
            // receives the payments and the totals.
            DDRProcessDataBase rundata = DDRunProcessData;

            // The same transaction name must be passed to BeginTransaction, CommitTransaction and
            // RollBackTransaction.
            const string METHODNAME = "AddPayBatch";

            // Get current ExtractDate Payment Batch
            DDRExtractDate objExtractDate = rundata.DDRunExtractDates[p_dtExtractDate.ToShortDateString()];

            // The extract date is looked up by its short date string. That string must match the
            // key used when DDRunExtractDates was filled; if no entry is found, a Severe result is
            // returned.
            if (objExtractDate != null)
            {
                DDRPaymentBatch objPaymentBatch = objExtractDate.EDPaymentBatch;
                // The transaction is opened before the lock is taken. Inside the lock it is either
                // committed or rolled back, including when an exception is thrown.
                result += m_objLoginUser.BeginTransaction(METHODNAME);

                lock (_sync)
                {
                    try
                    {
                        // Makes sure the pay batch source code exists, adding it when the lookup
                        // finds no data. Only on success is the batch itself created.
                        result += ValidatePayBatchSource(objPaymentBatch.PaymentBatchSource, m_objLoginUser);

                        if (result.IsSuccess)
                        {
                            // On success this writes the new batch key into objPaymentBatch, which
                            // SavePaymentsOnBatch receives next. SavePaymentsOnBatch relies on
                            // that key to attach payments.
                            result += CreateExtractDateDDPaymentBatch(ref objPaymentBatch, objExtractDate);

                            string PaymentSourceCode = "";
                            
                            // retrieve it from the resources file
                            result += ServerApplication.Strings.LoadStringFromResourceFile(ref PaymentSourceCode, "DDR_PaymentSourceCode", "Welririx.Billing");

                            // When the resource string is missing or empty, the payment source
                            // code falls back to "DD".
                            if (String.IsNullOrEmpty(PaymentSourceCode))
                            {
                                // if not available then set it to the original code
                                PaymentSourceCode = "DD";
                            }

                            // Adds the payment source record when the code is not yet on file.
                            result += ValidatePaymentSource(PaymentSourceCode, m_objLoginUser);
                        }

                        if (result.IsSuccess)
                        {
                            // The batch and source rows are committed together. Any failure since
                            // BeginTransaction rolls all of them back.
                            result += m_objLoginUser.CommitTransaction(METHODNAME);
                        }
                        else
                        {
                            result += m_objLoginUser.RollBackTransaction(METHODNAME);
                        }
                    }
                    catch (Exception exception)
                    {
                        result += new Result(this, 1364998, ResultSeverity.Severe, exception);
                        result += m_objLoginUser.RollBackTransaction(METHODNAME);
                    }
                }

                if (result.IsSuccess)
                {
                    // Payments are written only after the batch row is committed.
                    // SavePaymentsOnBatch opens its own transaction for each bank account.
                    result += SavePaymentsOnBatch(objExtractDate, objPaymentBatch, rundata, commitNumber);
                }

                // increment totals
                // A date whose bank accounts were all excepted has its empty batch deleted.
                if (result.IsSuccess && objExtractDate.EDPaymentBatch.PaymentBatchCount > 0)
                {
                    // Only dates whose planned batch count is above zero add to the run's batch
                    // count and debit amount. EDDebitAmount was totalled earlier by
                    // ProcessDDExtractDate.
                    rundata.DDRunPaymentBatchCount++;
                    rundata.DDRunDebitAmount += objExtractDate.EDDebitAmount;
                }
            }
            else
            {
                result += new Result(this, 1364999, ResultSeverity.Severe, "SaveBankAccountsToDirectDebit(): NULL ExtractDate.");
            }

            return result;
        }

        /// <summary>
        /// Works through the extract date's bank accounts, one transaction per account. For an
        /// account without an exception it adds a payment for each grouped payment under each bill
        /// type and then marks each bill. For an excepted account it only writes out the bills'
        /// exceptions. batchCount and batchAmount keep running totals of the payments actually
        /// added, and they are flushed to the batch row every commitNumber accounts.
        /// </summary>
        private Result SavePaymentsOnBatch(DDRExtractDate objExtractDate, DDRPaymentBatch objPaymentBatch, DDRProcessDataBase objProcessData, int commitNumber)
        {
            Result result = Result.Success;
            const string METHODNAME = "SaveBankAccountsToDirectDebit";
            // Counts bank accounts since the last flush. It is compared with commitNumber further
            // down.
            int nCurrentCommitCount = NullDefault.IntDefault;
            List<int> accountKeys = new List<int>(); 
            // batchCount and batchAmount total every payment added in this call. They are passed
            // by ref into CreateExtractDateDDPayments, which adds to them.
            int batchCount = NullDefault.IntDefault;
            decimal batchAmount = NullDefault.IntDefault;

            // check Each Bank
            for (int i = 0, j = objExtractDate.EDBankAccounts.Count; result.IsSuccess && i < j; i++)
            {
                if (!result.IsSuccess)
                {
                    break;
                }

                // One transaction per bank account, so a failure rolls back only that account's
                // payments and bill marks. Accounts already committed stay committed.
                result += m_objLoginUser.BeginTransaction(METHODNAME);

                try
                {
                    // The counter is raised before the null check, so every loop pass counts
                    // toward commitNumber.
                    nCurrentCommitCount++;
                    DDRBankAccount objBankAccount = objExtractDate.EDBankAccounts[i];

                    if (objBankAccount != null)
                    {
                        #region Check Each Bank Housekeeping

                        // Create direct debit payment for each payment type and call method
                        // CreateExtractDateDDPayments
                        // check Payments on BankAccount

                        if (objBankAccount.BAException == DDRExceptionType.None)
                        {
                            DDRBillTypeCollection billTypes = objBankAccount.BABillTypes;

                            // Stops at the first bill type whose payments fail. That failure then
                            // skips the bill marking below and rolls back the account.
                            for (int k = 0, l = billTypes.Count; result.IsSuccess && k < l; k++)
                            {
                                DDRBillType bt = billTypes[k];
                                if (bt != null)
                                {
                                    if (result.IsSuccess)
                                    {
                                        DDRBillingAccountCollection objBillingAccounts = bt.BTBillingAccounts;

                                        m_objHelper.PublishMethodStart("CreateExtractDateDDPayments(): Started. batch # " + objPaymentBatch.PaymentBatchNumber);
                                        // Adds a payment for each payment grouped under the bill
                                        // type's billing accounts and raises batchCount and
                                        // batchAmount by one and by the amount for each payment
                                        // added.
                                        result += CreateExtractDateDDPayments(ref objPaymentBatch, ref objBillingAccounts, ref batchCount, ref batchAmount);
                                        m_objHelper.PublishMethodStart("CreateExtractDateDDPayments(): Ended. batch # " + objPaymentBatch.PaymentBatchNumber);
                                    }
                                }
                            }
                        #endregion

                            #region Check Each Bill
                            // checking Individual bills
                            // if payment for bill type was effected and passed then create bill
                            if (result.IsSuccess)
                            {
                                // Bills are marked only when every payment for the account was
                                // added.
                                for (int a = 0, b = objBankAccount.Bills.Count; result.IsSuccess && a < b; a++)
                                {
                                    DDRBill objBill = objBankAccount.Bills[a];
                                    if (objBill != null)
                                    {
                                        m_objHelper.PublishMethodStart("SaveDirectDebitBill(): Started bill # " + objBill.BillKey);
                                        // In the base class this stamps the bill with the run key,
                                        // or counts it as in exception when it already carries
                                        // one.
                                        result += SaveDirectDebitBill(ref objBill, commitNumber, nCurrentCommitCount, accountKeys);
                                        m_objHelper.PublishMethodStart("SaveDirectDebitBill(): Ended bill # " + objBill.BillKey);
                                        
                                        // The result checked here covers this whole account so
                                        // far. A failure is turned into a System exception on the
                                        // bill, with the failure text as its message, and the
                                        // result is reset to success. The account can then still
                                        // commit while the bill goes through WriteOutException
                                        // below.
                                        if (result.HasFailed)
                                        {
                                            objBill.Exception = DDRExceptionType.System;
                                            objBill.ExceptionMessage = Converter.ResultToString(result);

                                            result = Result.Success;
                                        }

                                        if (objBill.Exception == DDRExceptionType.None)
                                        {
                                            // DDRunAccountsDebited keeps each account key once, so
                                            // DDRunAccountsDebitedCount counts distinct accounts.
                                            // Two debited bills on the same account add 2 to the
                                            // bills debited and 1 to the accounts debited.
                                            objProcessData.DDRunBillsDebited++;

							                if (!objProcessData.DDRunAccountsDebited.Contains(objBill.AccountKey))
							                {
								                objProcessData.DDRunAccountsDebited.Add(objBill.AccountKey);
								                objProcessData.DDRunAccountsDebitedCount++;
							                }
                                        }
                                        else 
                                        {
                                            // Lowers the run's bill count and records the
                                            // exception, either in the user exception table or in
                                            // the process log.
                                            WriteOutException(objBill);
                                        }
                                    }
                                    else
                                    {
                                        result += new Result(this, 1364999, ResultSeverity.Severe, "SaveDirectDebitBills(): NULL Bill.");
                                    }
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            // An account excepted at bank account level produces no payments.
                            // Bills that carry their own exception are written out, while bills
                            // whose exception is None are left untouched.
                            for (int a = 0, b = objBankAccount.Bills.Count; result.IsSuccess && a < b; a++)
                            {
                                DDRBill objBill = objBankAccount.Bills[a];
                                if (objBill != null)
                                {
                                    if (objBill.Exception != DDRExceptionType.None)
                                    {
                                        WriteOutException(objBill);
                                    }
                                }
                                else
                                {
                                    result += new Result(this, 1364999, ResultSeverity.Severe, "SaveDirectDebitBills(): NULL Bill.");
                                }
                            }
                        }

                        if (result.IsSuccess)
                        {
                            // Committing here makes the account's payments, PAYSPECIFICBILL rows
                            // and bill marks permanent before the next account starts.
                            result += m_objLoginUser.CommitTransaction(METHODNAME);
                        }
                        else
                        {
                            result += m_objLoginUser.RollBackTransaction(METHODNAME);
                        }

                        if (result.IsSuccess)
                        {
                            // When the count of accounts since the last flush reaches
                            // commitNumber, the batch row is updated, BatchCompleted is raised and
                            // the per-chunk counters are reset, so the next flush comes after
                            // another commitNumber accounts.
                            if (nCurrentCommitCount == commitNumber)
                            {
                                nCurrentCommitCount = NullDefault.IntDefault;
                                // batchCount and batchAmount are not reset here. Each flush
                                // therefore writes the cumulative totals of payments added so far
                                // in this call.
                                result += UpdateExtractDatePaymentBatch(objExtractDate, ref batchCount, ref batchAmount);

                                // Raise the BatchCompleted Event after a batch has been completed
                                if(EventHelper.IsDefined(BatchCompleted))
                                    EventHelper.InvokeEvent(BatchCompleted, this, EventArgs.Empty);

                                // reset billd and account counter
                                objProcessData.DDRunBillsDebited = NullDefault.IntDefault;
                                // The counters are cleared only after the event, so handlers can
                                // still read the counts gathered since the previous flush.
                                objProcessData.DDRunAccountsDebitedCount = NullDefault.IntDefault;
                                objProcessData.DDRunAccountsCount = NullDefault.IntDefault;
                                objProcessData.DDACHEntriesCount = NullDefault.IntDefault;
                            }
                        }
                    }
                    else
                    {
                        // A null bank account fails the result, which ends the loop, and its
                        // transaction is rolled back.
                        result += new Result(this, 1364999, ResultSeverity.Severe, "SaveBankAccountsToDirectDebit(): NULL BankAccount.");
                        result += m_objLoginUser.RollBackTransaction(METHODNAME);
                    }
                }
                catch (Exception exception)
                {
                    // Any exception thrown while handling the account rolls back its transaction
                    // and ends the loop through the failed result.
                    result += new Result(this, 1364998, ResultSeverity.Severe, exception);
                    result += m_objLoginUser.RollBackTransaction(METHODNAME);
                }
            }

            // On success, default values are passed so UpdateExtractDatePaymentBatch falls back to
            // the planned totals on the extract date's batch, set by ProcessDDExtractDate. On
            // failure, the running totals of payments actually committed are written instead,
            // unless none were added.
            if (result.IsSuccess)
            {
                result += UpdateExtractDatePaymentBatch(objExtractDate, ref NullDefault.IntDefault, ref NullDefault.DecimalDefault);
            }
            else
            {
                result += UpdateExtractDatePaymentBatch(objExtractDate, ref batchCount, ref batchAmount);
            }

            return result;
        }

        /// <summary>
        /// Takes the bill out of the run's bill count, under the shared lock so concurrent runs do
        /// not interleave the decrement.
        /// </summary>
        private void WriteOutException(DDRBill objBill)
        {
            lock (_sync)
            {
                DDRunProcessData.DDRunBillsCount--;
            }

            // write hard exception
            if (objBill.Exception == DDRExceptionType.User)
            {
                m_objHelper.ExecuteNonSelectQuery(objBill.ExceptionInsertQuery, DDRunLoginUser).Assert("Exception while attempting to save the user exception to the database");
            }
            else
            {
                ProcessLog.Save(objBill.AccountKey, objBill.ExceptionMessage, "DDRPROCESSBASE",
                    DDRunProcessData.DDRunKey, DDRunLoginUser, UserExceptionProcessType.DirectDebit, DDRunProcessData.DDRunSchedulekey).Assert("Unable to write out bill exception message " + objBill.ExceptionMessage);
            }
        }

        /// <summary>
        /// Loads the pay batch source by its code and adds it when the load reports no data, so the
        /// code exists before a batch refers to it.
        /// </summary>
        private Result ValidatePayBatchSource(string p_sPayBatchSRC, IAccessUser p_objAccUser)
        {
            Result result = Result.Success;

            IPayBatchSource objPaySRC = ServerApplication.NewComponent("Welririx.Billing.PayBatchSource", p_objAccUser) as IPayBatchSource;

            if (objPaySRC != null)
            {
                objPaySRC.Code = p_sPayBatchSRC;
                result += objPaySRC.LoadByKey();

                // A "no data found" load still counts as success, which is why both flags are
                // checked before adding the source.
                if (result.IsSuccess && result.IsNoDataFound)
                {
                    result += objPaySRC.Add();
                }
            }
            else
            {
                result += new Result(this, 1364999, ResultSeverity.Severe, "ValidatePayBatchSource(): NULL IPayBatchSource.");
            }

            return result;
        }

        /// <summary>
        /// Same load-or-add pattern as ValidatePayBatchSource, applied to the payment source. A
        /// newly added record gets its description from the resources.
        /// </summary>
        private Result ValidatePaymentSource(string p_sPayMentSRC, IAccessUser p_objAccUser)
        {
            Result result = Result.Success;

            IPaymentSource objPaySRC = ServerApplication.NewComponent("Welririx.Billing.PaymentSource", p_objAccUser) as IPaymentSource;

            if (objPaySRC != null)
            {
                objPaySRC.Code = p_sPayMentSRC;
                result += objPaySRC.LoadByKey();

                if (result.IsSuccess && result.IsNoDataFound)
                {
                    string PaymentSourceDesc = "";

                    // retrieve it from the resources file
                    result += ServerApplication.Strings.LoadStringFromResourceFile(ref PaymentSourceDesc, "DDR_PaymentSourceDesc", "Welririx.Billing");

                    // When the resource string is missing or empty, the description falls back to
                    // "Direct Debit".
                    if (String.IsNullOrEmpty(PaymentSourceDesc))
                    {
                        // if not available then set it to the original description
                        PaymentSourceDesc = "Direct Debit";
                    }

                    objPaySRC.Description = PaymentSourceDesc;

                    result += objPaySRC.Add();
                }
            }
            else
            {
                result += new Result(this, 1364999, ResultSeverity.Severe, "ValidatePayBatchSource(): NULL IPayBatchSource.");
            }

            return result;
        }
        #endregion

        #region Nested functions used for Assessing Dataset information

        /// ***************************************************************************
        /// <summary>
        /// Public function to update the data tables with PreNoteBankAccount stats
        /// </summary>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result UpdatePreNoteBankAccountStats(int nAccountsPreNoted)
        {
            Result result = Result.Success;

            m_objHelper.PublishMethodStart(" UpdatePreNoteBankAccountStats ");

            StringBuilder strSQL = new StringBuilder();

            strSQL.Append(" UPDATE DIRECTDEBITRUN SET PRENOTEBANKACCOUNTCOUNT = " + nAccountsPreNoted);
            strSQL.Append(" WHERE DIRECTDEBITRUNKEY = " + DDRunProcessData.DDRunKey);

            result += m_objHelper.ExecuteNonSelectQuery(strSQL.ToString(), DDRunLoginUser);

            m_objHelper.PublishMethodEnd(result, "UpdatePreNoteBankAccountStats");
            return result;
        }

        /// ***************************************************************************
        /// <summary>
        /// Public function to apply minimum and maximum amount rules for the different
        /// bill type setups 
        /// </summary>
        /// <param name="p_dtDDExtractDate">Extract date</param>
        /// <param name="p_nBillTypeKey">Bill type key</param>
        /// <param name="p_alDDBills">all candidates for the extract date</param>
        /// <param name="p_objDDBankAccount">Bank account</param>
        /// <returns></returns>

        public virtual Result ProcessDDBillType(DateTime p_dtDDExtractDate, int p_nBillTypeKey, ref ArrayList p_alDDBills, ref DDRBankAccount p_objDDBankAccount)
        {
            Result result = Result.Success;
			IUserException userException = ServerApplication.NewComponent<IUserException>(DDRunLoginUser);
			userException.CurrentProcessType = UserExceptionProcessType.DirectDebit;
            IBatchProcessExceptionCollection userExceptionsForBillType = ServerApplication.NewComponent<IBatchProcessExceptionCollection>(DDRunLoginUser);
            // User exception codes for the bill type are loaded as of today's date. A load failure
            // is passed to Assert rather than added to result.
            userExceptionsForBillType.LoadUserExceptionCodesForProcess(p_nBillTypeKey, UserExceptionProcessType.DirectDebit, ServerApplication.GetDateToday()).
                Assert("Unable to load the bill type user exceptions for bill type " + p_nBillTypeKey);

			m_objHelper.Publish(p_nBillTypeKey + " Bill Type Set Up has " + userExceptionsForBillType.Count + " exceptions in the set up");

            // Setups are keyed by the bill type key as a string. A missing setup fails with a
            // Severe result and nothing is changed.
            DDRBillTypeSetup bt = DDRunProcessData.DDBillTypeSetups[p_nBillTypeKey.ToString()];

            // Evaluate each bill type setup in the bill type setups
            if (bt != null)
            {
                decimal nDDBTAmount = NullDefault.DecimalDefault;
                #region Force Amount to original extract amount

                for (int i = 0, j = p_alDDBills.Count; result.IsSuccess && i < j; i++)
                {
                    DDRBill objBill = (DDRBill)p_alDDBills[i];

                    if (objBill != null)
                    {
                        // reset the amount to derived from extractamount criteria
                        objBill.BillDebitAmount = (bt.ExtractAmountCriteria.Equals("BILLDUE"))
                                                    ? (bt.IsRefreshExtractAmount ? objBill.BillUnpaidAmount : objBill.BillAmount)
                                                    : (bt.IsRefreshExtractAmount ? objBill.BillPrincipalUnpaidAmount : objBill.BillPrincipalTotalAmount);

                        // Running sum of the candidates' debit amounts. It is compared with the
                        // maximum below and later added to the bank account.
                        nDDBTAmount = nDDBTAmount + objBill.BillDebitAmount;
                    }
                    else
                    {
                        result += new Result(this, 1364997, ResultSeverity.Severe, "ProcessDDBillType(): NULL DDBill object.");
                    }
                }

                #endregion

                DDRExceptionType exType = DDRExceptionType.None;

                if (result.IsSuccess)
                {
                    // Check Maximum Amount
                    if (nDDBTAmount > bt.MaximumAmount && bt.MaximumAmount > NullDefault.DecimalDefault)
                    {
                        exType = DDRExceptionType.OverMaximumAmount;
                    }

                    // set the exceptions for the bills and clear the arraylist if there was a an overmax
                    if (exType != DDRExceptionType.None)
                    {
                        for (int i = 0, j = p_alDDBills.Count; result.IsSuccess && i < j; i++)
                        {
                            DDRBill objBill = (DDRBill)p_alDDBills[i];

                            if (objBill != null)
                            {
                                objBill.Exception = exType;
                                string sEx = "Total Amount to be direct debited from Account # " + objBill.AccountNumber + " for Bill Type: " 
                                    + objBill.BillType
									+ " exceeds the maximum allowed debitable amount for the same Bill Type on the same Account. See the Direct Debit Setup";
                                objBill.ExceptionMessage = sEx;
                            }
                            else
                            {
                                result += new Result(this, 1364997, ResultSeverity.Severe, "ProcessDDBillType(): NULL DDBill object.");
                            }
                        } // for loop

                        // The caller's list is emptied. Because exType is set, the grouping block
                        // below is skipped as well, so no payment is built for this bill type.
                        p_alDDBills.Clear();
                    }
                    else
                    {
                        // check bills for user exceptions
                        for (int i = 0, j = p_alDDBills.Count; result.IsSuccess && i < j; i++)
                        {
                            DDRBill objBill = (DDRBill)p_alDDBills[i];

                            if (objBill != null)
                            {
                                // EvaluateException may set IsException on the bill, in which case
                                // the bill gets a User exception and a stored insert query.
                                result += EvaluateException(objBill, userException, userExceptionsForBillType);
                            }
                            else
                            {
                                result += new Result(this, 1364997, ResultSeverity.Severe, "ProcessDDBillType(): NULL DDBill object.");
                            }

                            // result.IsSuccess is tested first, so a null bill, which has already
                            // failed result, is never dereferenced.
                            if (result.IsSuccess && objBill.IsException)
                            {
                                exType = DDRExceptionType.User;
								m_objHelper.Publish("Bill Key " + objBill.BillKey + " has a Bill Type User exception defined" );
                            }
                        }

                        // clear the arraylist while doing processing the rest of the items and accumulating some amounts
                        if (exType != DDRExceptionType.None)
                        {
                            // One user exception stops every bill of this type on this account
                            // from being grouped. Only bills flagged by EvaluateException carry an
                            // exception; the rest keep Exception None.
                            p_alDDBills.Clear();
                        }
                    }
                }

                // start processing the bill type setup if there were no exceptions so far
                if (result.IsSuccess && exType == DDRExceptionType.None)
                {
                    // The bank account total grows by the undiscounted sum first. Donations are
                    // added separately below, once per payment.
                    p_objDDBankAccount.BADebitAmount += nDDBTAmount;

                    // Bill type nodes are keyed by the key string and created on first use, so
                    // later calls for the same bill type add to the same node.
                    DDRBillType objBillType = p_objDDBankAccount.BABillTypes[p_nBillTypeKey.ToString()];

                    if (objBillType == null)
                    {
                        objBillType = new DDRBillType(DDRunProcessData);
                        objBillType.BillTypeKey = p_nBillTypeKey;

                        p_objDDBankAccount.BABillTypes.Add(objBillType);
                    }

                    for (int i = 0, j = p_alDDBills.Count; result.IsSuccess && i < j; i++)
                    {
                        DDRBill objBill = (DDRBill) p_alDDBills[i];

                        if (objBill != null)
                        {
                            DDRBillingAccount objBillingAccount = null;

                            //bug fix #26236
                            objBillingAccount = objBillType.BTBillingAccounts[objBill.AccountKey.ToString()];

                            // One billing account node per account key under the bill type,
                            // created when first needed.
                            if (objBillingAccount == null)
                            {
                                objBillingAccount = new DDRBillingAccount(DDRunProcessData);
                                objBillingAccount.AccountKey = objBill.AccountKey;

                                objBillType.BTBillingAccounts.Add(objBillingAccount);
                            }

                            // check if we need to combine bill amount
                            DDRPayment objPayment = null;

                            // With combining on, every bill of the same account feeds the first
                            // payment on its billing account. Bills of 40 and 60 for one account
                            // become a single payment of 100 with two bill keys. With combining
                            // off, they become two payments.
                            if (bt.IsCombineBillAmountOfSameAccount)
                            {
                                if (objBillingAccount.Payments.Count > 0)
                                {
                                    objPayment = (DDRPayment) objBillingAccount.Payments[0];
                                }
                            }

                            // otherwise create a payment and add to billing account bill payment collection
                            if (objPayment == null)
                            {
                                objPayment = new DDRPayment();
                                objPayment.AccountKey = objBill.AccountKey;

                                objBillingAccount.Payments.Add(objPayment);
                            }

                            // The payment keeps the bill keys it covers.
                            // CreateExtractDateDDPayments later uses them to build PAYSPECIFICBILL
                            // rows.
                            objPayment.PaymentAmount += objBill.BillDebitAmount;
                            objPayment.SpecificBillKeys.Add(objBill.BillKey);
                            // Every payment is dated with the extract date it will be drawn on.
                            objPayment.PaymentReceivedDateTime = p_dtDDExtractDate;

                            // set the donation info
                            if (objPayment.DonationAmount == NullDefault.DecimalDefault && objBill.IsDonationIncluded)
                            {
                                objPayment.DonationAmount = objBill.DonationAmount;
                                objPayment.IsDonationIncluded = objBill.IsDonationIncluded;

                                // Add the donation amount to the payment total
                                objPayment.PaymentAmount += objPayment.DonationAmount;

                                // Add the donation amount to the bank account total
                                p_objDDBankAccount.BADebitAmount += objPayment.DonationAmount;
                            }
                        }
                        else
                        {
                            result += new Result(this, 1364999, ResultSeverity.Severe, "ProcessDDBillType(): NULL DDBill object.");
                        }
                    }
                }
            }
            else
            {
                result += new Result(this, 1364999, ResultSeverity.Severe, "ProcessDDBillType(): NULL BillTypeSetup.");
            }

            return result;
        }

        /// ***************************************************************************
        /// <summary>
        /// Public method applies the direct debit rules at the bank account level.
        /// </summary>
        /// <param name="p_objDDBankAccount"></param>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result ProcessDDBankAccount(ref DDRBankAccount p_objDDBankAccount)
        {
            Result result = Result.Success;

            if (p_objDDBankAccount.BADebitAmount > DDRunProcessData.DDMaximumAmount &&
                DDRunProcessData.DDMaximumAmount > NullDefault.DecimalDefault)
            {
                p_objDDBankAccount.BAException = DDRExceptionType.OverMaximumAmount;

                for (int i = 0; i < p_objDDBankAccount.Bills.Count; i++)
                {
                    if (p_objDDBankAccount.Bills[i].Exception == DDRExceptionType.None)
                    {
                        string sExMessage = "Total Amount to be direct debited on Account " + p_objDDBankAccount.Bills[i].AccountNumber +
                            " exceeds the maximum allowed debitable amount from the same Bank Account. See the Direct Debit Set Up.";
                        p_objDDBankAccount.Bills[i].Exception = DDRExceptionType.OverMaximumAmount;
                        p_objDDBankAccount.Bills[i].ExceptionMessage = sExMessage;
                    }
                }
            }
            else if (p_objDDBankAccount.BADebitAmount <= DDRunProcessData.DDMinimumAmount)
            {
                p_objDDBankAccount.BAException = DDRExceptionType.BelowMinimumAmount;

                for (int i = 0, j = p_objDDBankAccount.Bills.Count; i < j; i++)
                {
                    if (p_objDDBankAccount.Bills[i] != null)
                    {
                        if (p_objDDBankAccount.Bills[i].Exception == DDRExceptionType.None)
                        {
                            p_objDDBankAccount.Bills[i].Exception = DDRExceptionType.BelowMinimumAmount;
                            string sExMessage = "Total Amount to be direct debited on Account " + p_objDDBankAccount.Bills[i].AccountNumber +
                                " is less than the required minimum debitable amount from the same Bank Account. See the Direct Debit Set Up.";
                            p_objDDBankAccount.Bills[i].ExceptionMessage = sExMessage;
                        }
                    }
                    else
                    {
                        result += new Result(this, 1364999, ResultSeverity.Severe, "ProcessDDBankAccount(): NULL Bill.");
                    }
                }
            }

            return result;
        }

        /// ***************************************************************************
        /// <summary>
        /// Public method to calculate the debit amount
        /// number of ach entries etc.
        /// </summary>
        /// <param name="p_objExtractDate"></param>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result ProcessDDExtractDate(ref DDRExtractDate p_objExtractDate)
        {
            Result result = Result.Success;

            // check Each Bank
            for (int i = 0, j = p_objExtractDate.EDBankAccounts.Count; result.IsSuccess && i < j; i++)
            {
                DDRBankAccount objDDBankAccount = p_objExtractDate.EDBankAccounts[i];

                if (objDDBankAccount != null)
                {
                    if (objDDBankAccount.BAException == DDRExceptionType.None)
                    {
                        p_objExtractDate.EDDebitAmount += objDDBankAccount.BADebitAmount;
                        p_objExtractDate.EDPaymentBatch.PaymentBatchAmount += objDDBankAccount.BADebitAmount;
                        // PaymentsCount on the bill type collection gives the number of payments
                        // grouped for the account, so the batch count is a count of payments, not
                        // of bills.
                        p_objExtractDate.EDPaymentBatch.PaymentBatchCount += objDDBankAccount.BABillTypes.PaymentsCount;
                        p_objExtractDate.EDBillsCount += objDDBankAccount.Bills.DebitedCount;

                        DDRunProcessData.DDACHEntriesCount++;
                    }
                }
                else
                {
                    result += new Result(this, 1364999, ResultSeverity.Severe, "ProcessDDExtractDate(): NULL BankAccount.");
                }
            }

            return result;
        }

        #endregion

        #region Private sql functions
        /// <summary>
        /// Private function to create the process log insert statement
        /// for an error message
        /// </summary>
        /// <param name="p_sErrorMessage"></param>
        /// <returns></returns>
        private string CreateExceptionQuery(string p_sErrorMessage)
        {
            StringBuilder strSQL = new StringBuilder();
            // Converts DirectDebit to its integer value by way of its string form, for the
            // PROCESSTYPE column.
            int i = (int)Enum.Parse(typeof(UserExceptionProcessType), Converter.CastToString(UserExceptionProcessType.DirectDebit));
            // Single quotes are doubled so the message can sit inside the SQL string literal.
            string sErrorMessage = p_sErrorMessage == null ? null : p_sErrorMessage.Replace("'", "''");

            strSQL.Append("INSERT INTO BILLING.PROCESSLOG( ");

            // On Oracle the key column is listed and filled from the ZEQ_PROCESSLOG sequence.
            // Other vendors leave the key column out.
            if (PlatformVendor == PlatformVendor.Oracle)
            {
                strSQL.Append(" PROCESSLOGKEY, ");
            }

            strSQL.Append("PROCESSKEY, PROCESSTYPE, OBJECTNAME, ERRORMESSAGE) ");
            strSQL.Append("VALUES ( ");

            if (PlatformVendor == PlatformVendor.Oracle)
            {
                strSQL.Append(" BILLING.ZEQ_PROCESSLOG.NEXTVAL, ");
            }

            strSQL.Append(DDRunProcessData.DDRunKey + "," + i + ",'DirectDebitRun','" + sErrorMessage + " ')");

            return strSQL.ToString();
        }

        /// ***************************************************************************
        /// <summary>
        /// Public function to create the ExtractDate for direct debit
        /// and to create the payment batch that will be used to store
        /// direct debits applied to customer accounts
        /// </summary>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result CreateExtractDateDDPaymentBatch(ref DDRPaymentBatch p_objPaymentBatch, DDRExtractDate objExtractDate)
        {
            Result result = Result.Success;
            m_objHelper.PublishMethodStart(" CreateExtractDatePaymentBatch ");

            IPaymentBatch objPaymentBatch = (IPaymentBatch)ServerApplication.NewComponent("Welririx.Billing.PaymentBatch", UserSecurityService.CurrentUser);

            if (objPaymentBatch != null)
            {
                string strDesc = "";

                // retrieve it from the resources file
                result += ServerApplication.Strings.LoadStringFromResourceFile(ref strDesc, "DDR_PaymentBatchDesc", "Welririx.Billing");

                if (String.IsNullOrEmpty(strDesc))
                {
                    // if not available then set it to the original description
                    strDesc = "Autogenerated by Direct Debit.";
                }

                // The auto-post flag is compared after upper-casing, so "Yes" and "yes" also turn
                // auto-posting on.
                if (p_objPaymentBatch.PaymentBatchAutoPost.ToUpper() == "YES")
                {
                    ((IPaymentBatchBase)objPaymentBatch).IsAutoPost = true;
                }
                else
                {
                    ((IPaymentBatchBase)objPaymentBatch).IsAutoPost = false;
                }

                ((IPaymentBatchBase)objPaymentBatch).Source.Code = p_objPaymentBatch.PaymentBatchSource;
                //Flag that this payment batch source is Direct debit.
                ((IPaymentBatchBase)objPaymentBatch).DirectDebitRun.DirectDebitRunKey = DDRunProcessData.DDRunKey;          
                ((IPaymentBatchBase)objPaymentBatch).FromDateTime = objExtractDate.ExtractDate.Date;
                ((IPaymentBatchBase)objPaymentBatch).Description = strDesc;
                // Tags the batch with the run key and dates it with the extract date without its
                // time part.
                objPaymentBatch.AutoGeneratePrefix = "D";

                // result is assigned rather than combined here, so only the outcome of Add decides
                // what is returned.
                result = objPaymentBatch.Add();
            }
            else
            {
                result += new Result(this, 1364999, ResultSeverity.Severe, "CreateExtractDateDDPaymentBatch(): NULL PaymentBatch.");
            }

            if (result.IsSuccess)
            {
                // Reached only when Add succeeded, which also guarantees objPaymentBatch is not
                // null.
                p_objPaymentBatch.PaymentBatchKey = objPaymentBatch.BatchKey;
            }

            // The end message always reports success, whatever result holds.
            m_objHelper.PublishMethodEnd(Result.Success, "CreateExtractDatePaymentBatch");

            return result;
        }

        /// ***************************************************************************
        /// <summary>
        /// Public function to populate the payment table and to create
        /// the payments that will be used to create the ach records.
        /// </summary>
        /// <param name="p_objPaymentAccount"></param>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result CreateExtractDateDDPayments(ref DDRPaymentBatch p_objPaymentBatch, ref DDRBillingAccountCollection p_objBillingAccounts, ref int batchCount, ref decimal batchAmount)
        {
            Result result = Result.Success;

            // Process Each PaymentSource
            for (int i = 0, j = p_objBillingAccounts.Count; result.IsSuccess && i < j; i++)
            {
                DDRBillingAccount objBillingAccount = p_objBillingAccounts[i];

                if (objBillingAccount != null)
                {
                    for (int k = 0, l = objBillingAccount.Payments.Count; result.IsSuccess && k < l; k++)
                    {
                        DDRPayment p = (DDRPayment) objBillingAccount.Payments[k];
                        if (p != null)
                        {
                            IPayment objPayment = ServerApplication.NewComponent("Welririx.Billing.Payment", DDRunLoginUser) as IPayment;

                            if (objPayment != null)
                            {
                                // Create Payment
                                objPayment.PaymentBatch.BatchKey = p_objPaymentBatch.PaymentBatchKey;
                                objPayment.Amount = p.PaymentAmount;
                                objPayment.Source.Code = p.PaymentSource;
                                objPayment.Account.AccountKey = p.AccountKey;
                                // Uses the Direct Debit payment method read from the Billing
                                // configuration.
                                objPayment.Method = PaymentMethod; 
                                // Trace numbers are the batch's last trace plus one, and the batch
                                // counter moves only after a successful Add. With a last trace of
                                // 10, the payment gets 11 and the batch then holds 11, so trace
                                // numbers stay consecutive.
                                objPayment.TraceNumber = p_objPaymentBatch.PaymentTraceNo + 1;
                                objPayment.ReceivedBy = DDRunLoginUser.Employee;
                                objPayment.ReceivedDateTime = p.PaymentReceivedDateTime;
                                objPayment.DonationAmount = p.DonationAmount;
                                objPayment.IsDonationIncluded = p.IsDonationIncluded;

                                m_objHelper.PublishMethodStart("Payment.Add(): Started Account # " + p.AccountKey);
                                result += objPayment.Add();
                                m_objHelper.PublishMethodStart("Payment.Add(): Ended Account # " + p.AccountKey);

                                StringBuilder strSQL = new StringBuilder();

                                if (result.IsSuccess)
                                {
									batchCount = batchCount + 1;
									batchAmount = batchAmount + p.PaymentAmount;
                                    p_objPaymentBatch.PaymentTraceNo += 1;

                                    if (result.IsSuccess)
                                    {
                                        // The key assigned by Add is stored on the in-memory
                                        // payment and used in the insert below.
                                        p.PaymentKey = objPayment.PaymentKey;

                                        #region Creates SQL and calls AddSpecificBillAccounts
                                        /***************************
                                         * ADD PAY SPECIFIC BILLS
                                         ****************************/

                                        // build sql to update pay main
                                        strSQL.Length = 0;

                                        strSQL.Append("INSERT INTO BILLING.PAYSPECIFICBILL( ");

                                        // On Oracle the key column is added and filled from the
                                        // ZEQ_PAYSPECIFICBILL sequence. Other vendors leave it
                                        // out.
                                        if (PlatformVendor == PlatformVendor.Oracle)
                                        {
                                            strSQL.Append(" PAYSPECIFICBILLKEY, ");
                                        }

                                        strSQL.Append("PAYMENTKEY, BILLKEY, LINEITEMKEY, PAYORDER, ORIGPAYALLOCAMT) ");

                                        strSQL.Append("SELECT");

                                        if (PlatformVendor == PlatformVendor.Oracle)
                                        {
                                            strSQL.Append(" BILLING.ZEQ_PAYSPECIFICBILL.NEXTVAL as PAYSPECIFICBILLKEY, ");
                                        }

                                        // The payment key is written into the SELECT as a constant
                                        // column, so every row returned is tied to this payment.
                                        strSQL.Append(" " + p.PaymentKey + " AS PAYMENTKEY");
                                        strSQL.Append(",BILL.BillKey");
                                        strSQL.Append(",LINEITEM.LineItemKey");
                                        // Each line item's principal pay order becomes its pay
                                        // order, and its full line item amount becomes the
                                        // original allocation.
                                        strSQL.Append(",LINEITEM.PrincipalPayOrder AS PAYORDER");
                                        strSQL.Append(",LINEITEM.LINEITEMAMT AS ORIGPAYALLOCAMT ");
                                        strSQL.Append("FROM");
                                        strSQL.Append(" BILLING.BILL BILL");
                                        strSQL.Append(" INNER JOIN BILLING.LINEITEM LINEITEM ON BILL.BillKey = LINEITEM.BillKey ");
                                        strSQL.Append("WHERE");
                                        strSQL.Append(" BILL.BillKey IN (");

                                        // Builds a comma-separated list of the payment's bill keys
                                        // for the IN clause. A comma is added only before the
                                        // second and later keys.
                                        for (int m = 0, n = p.SpecificBillKeys.Count; result.IsSuccess && m < n; m++)
                                        {
                                            int nKey = Converter.CastToInt(p.SpecificBillKeys[m]);

                                            if (m > 0)
                                            {
                                                strSQL.Append(",");
                                            }

                                            strSQL.Append(nKey);
                                        }

                                        strSQL.Append(")");
                                        // Only line items whose PAIDSTAT is 'N', compared through
                                        // the dialect's upper-case rendering, are linked to the
                                        // payment.
                                        strSQL.Append(" AND " + Dialect.RenderUpperExpression("LINEITEM.PAIDSTAT", "'N'"));
                                        m_objHelper.PublishMethodStart("PAYSPECIFICBILL.Add(): Started payment # " + objPayment.PaymentKey);
                                        result += m_objHelper.ExecuteNonSelectQuery(strSQL.ToString(), DDRunLoginUser);
                                        m_objHelper.PublishMethodStart("PAYSPECIFICBILL.Add(): Ended payment # " + objPayment.PaymentKey);
                                        /******************************************************************/
                                        #endregion
                                    }
                                }

                                // check error and make a custom error
                                if (result.HasFailed)
                                {
                                    // Loads the account only to name it in the error text. If the
                                    // load fails, the raw account key is shown instead.
                                    IAccount objAcct = ServerApplication.NewComponent<IAccount>();
                                    objAcct.AccountKey = objBillingAccount.AccountKey;
                                    result += objAcct.LoadByKey();

                                    if (objAcct.IsLoaded)
                                        result = new Result(this, result.Code, ResultSeverity.Severe, Environment.NewLine + "Error encountered while Processing Account:  " + objAcct.Number + ". " + Converter.ResultToString(result));
                                    else
                                        result = new Result(this, result.Code, ResultSeverity.Severe, Environment.NewLine + "Error encountered while Processing Account:  " + (objBillingAccount.AccountKey) + ". " + Converter.ResultToString(result));

                                    // Recorded from the key set on the account object, so it is
                                    // the failed account's key whether or not the load succeeded.
                                    m_FailedAccount = objAcct.AccountKey;
                                }
                            }
                            else
                            {
                                result += new Result(this, 1364999, ResultSeverity.Severe, "CreateExtractDateDDPayments(): NULL Payment."); 
                            }
                        }
                        else
                        {
                            result += new Result(this, 1364999, ResultSeverity.Severe, "CreateExtractDateDDPayments(): NULL Payment.");
                        }
                    }
                }
                else
                {
                    result += new Result(this, 1364999, ResultSeverity.Severe, "CreateExtractDateDDPayments(): NULL PaymentAccount.");
                }
            }

            return result;
        }

        /// ***************************************************************************
        /// <summary>
        /// Public function to mark the bill with the direct debit run
        /// or to count its exception.
        /// </summary>
        /// <param name="p_objBill"></param>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result SaveDirectDebitBill(ref DDRBill p_objBill, int commitNumber, int counter, IList<int> billKeys)
        {
            Result result = Result.Success;

            if (p_objBill != null)
            {
                if (p_objBill.Exception == DDRExceptionType.None)
                {
                    // Build SQL for bill history auditing.
                    StringBuilder strSQL = new StringBuilder();

                    strSQL.Append(" UPDATE BILLING.BILL ");
                    strSQL.Append(" SET DIRECTDEBITRUNKEY = ");
                    strSQL.Append(DDRunProcessData.DDRunKey.ToString());
                    // The run key and bill key are written into the UPDATE as numbers.
                    strSQL.Append(" WHERE BillKey = " + p_objBill.BillKey);

                    result += m_objHelper.ExecuteNonSelectQuery(strSQL.ToString(), DDRunLoginUser);
                }
                else
                {
                    // The exception is written out by the caller (WriteOutException).
                    if (result.IsSuccess)
                    {
                        DDRunProcessData.DDRunBillsInException++;
                    }
                }
            }
            else
            {
                result += new Result(this, 1364999, ResultSeverity.Severe, "SaveDirectDebitBills(): NULL Bill.");
            }

            return result;
        }

        /// ***************************************************************************
        /// <summary>
        /// Public function to update the records with the summary
        /// of the extract date run data
        /// </summary>
        /// <param name="p_objExtractDate"></param>
        /// <returns></returns>
        /// ***************************************************************************
        public virtual Result UpdateExtractDatePaymentBatch(DDRExtractDate p_objExtractDate, ref int batchCount, ref decimal batchAmout)
        {
            Result result = Result.Success;

            lock (_sync)
            {
                if (p_objExtractDate != null)
                {
                    // Build SQL for bank and acount history auditing.
                    StringBuilder strSQL = new StringBuilder();

                    // A batch whose planned amount and count are both zero is deleted instead of
                    // being closed, so a date whose accounts were all excepted leaves no empty
                    // batch behind.
                    if (p_objExtractDate.EDPaymentBatch.PaymentBatchAmount == 0.00m && p_objExtractDate.EDPaymentBatch.PaymentBatchCount == 0)
                    {
                        strSQL.Append("DELETE FROM BILLING.PAYBATCH");
                        strSQL.Append(" WHERE DIRECTDEBITRUNKEY = " + DDRunProcessData.DDRunKey);
                        strSQL.Append(" AND BATCHKEY = " + p_objExtractDate.EDPaymentBatch.PaymentBatchKey);

                        m_objHelper.PublishMethodStart("UpdateExtractDatePaymentBatch(): delete batch # " + p_objExtractDate.EDPaymentBatch.PaymentBatchNumber);
                        result += m_objHelper.ExecuteNonSelectQuery(strSQL.ToString(), DDRunLoginUser);
                    }
                    else
                    {
                        DBParameter paramSysDate = new DBParameter("@BATCTODTTM", ServerApplication.GetDateNow(), System.Data.DbType.DateTime);
                        DBParameterCollection dbParameterCollection = new DBParameterCollection() { paramSysDate };

                        strSQL.Append("UPDATE BILLING.PAYBATCH");

                        // use the running batch totals when they are available
                        if (batchAmout > NullDefault.DecimalDefault)
                        {
                            strSQL.Append(" SET BATCHCT = " + batchCount);
                            strSQL.Append(" , BATCHAMT = " + batchAmout);
                        }
                        else 
                        {
                            strSQL.Append(" SET BATCHCT = " + p_objExtractDate.EDPaymentBatch.PaymentBatchCount);
                            strSQL.Append(" , BATCHAMT = " + p_objExtractDate.EDPaymentBatch.PaymentBatchAmount);
                        }
                        // The batch is given the current server time as its to-date, status 'C',
                        // and the ready-to-post flag 'Y'.
                        strSQL.Append(" , BATCTODTTM = @BATCTODTTM ");
                        strSQL.Append(" , BATCHSTAT = 'C' ");
                        strSQL.Append(", RDYPSTFLAG = 'Y' ");
                        strSQL.Append(" WHERE DIRECTDEBITRUNKEY = " + DDRunProcessData.DDRunKey);
                        strSQL.Append(" AND BATCHKEY = " + p_objExtractDate.EDPaymentBatch.PaymentBatchKey);

                        m_objHelper.PublishMethodStart("UpdateExtractDatePaymentBatch(): update batch # " + p_objExtractDate.EDPaymentBatch.PaymentBatchNumber);
                        result += m_objHelper.ExecuteNonSelectQuery(strSQL.ToString(), dbParameterCollection, DDRunLoginUser);
                    }
                }
                else
                {
                    result += new Result(this, 1364999, ResultSeverity.Severe, "UpdateExtractDatePaymentBatch(): NULL ExtractDate.");
                }
            }

            return result;
        }

        #endregion

		/// <summary>
		/// Evaluates the bill type's user exception codes against the bill's account and its direct
		/// debit record, and returns success without any lookup when the bill type has no codes.
		/// When an exception applies, its insert query is stored on the bill. A simple severity
		/// flags the bill as a User exception, to be written out later. Any other severity saves
		/// the exception at once and leaves the bill eligible for debit.
		/// </summary>
		public virtual Result EvaluateException(DDRBill bill, IUserException userException, IBatchProcessExceptionCollection userExceptionsForBillType)
        {
            Result result = Result.Success;

            // get the bill type configuration
            DDRBillTypeSetup setup = DDRunProcessData.DDBillTypeSetups[Converter.CastToString(bill.BillTypeKey)];
            if (userExceptionsForBillType.Count > NullDefault.IntDefault)
            {
                // evaluate
                IAccount objAcct = (IAccount)ServerApplication.NewComponent("Welririx.Billing.Account", userException.UserInfo);
                objAcct.AccountKey = bill.AccountKey;
                // The account and its direct debit record are loaded under the user exception's
                // own user info. Evaluation happens only when both loads succeed.
                result += objAcct.LoadByKey();

                if (result.IsSuccess)
                {
					IAccountDirectDebit objAcctDD = (IAccountDirectDebit)ServerApplication.NewComponent("Welririx.Billing.AccountDirectDebit", userException.UserInfo);
					objAcctDD.Account.AccountKey = bill.AccountKey;
					result += objAcctDD.Load();

					if (result.IsSuccess)
					{
						result += userException.EvaluateException(ref userExceptionsForBillType, objAcct, objAcctDD);
					}
                }

                if (result.IsSuccess && userException.IsEvaluatedException)
                {
                    bill.ExceptionInsertQuery = userException.GetPopulatedExceptionInsertQuery(userException.CurrentBatchProcessException, DDRunProcessData.DDRunKey, bill.AccountKey);
                    // Only a simple severity marks the bill, so ProcessDDBillType drops the bill
                    // type's list and WriteOutException later replays the stored query.
                    if(userException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.Simple)
                    {
                        bill.IsException = userException.IsEvaluatedException;
                        bill.Exception = DDRExceptionType.User;
                    }
                    else
                    {
                        // Other severities record the exception at once. The failure of this
                        // insert goes to Assert and is not added to result.
                        m_objHelper.ExecuteNonSelectQuery(bill.ExceptionInsertQuery, DDRunLoginUser).Assert("Exception while attempting to save the user exception to the database");
                    }
                }
            }
            return result;
        }
    }
}
