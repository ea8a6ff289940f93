/*
 * Keeps one account's delinquency record for the delinquency run and writes it to the database. It
 * holds the keys, dates, milestone data and balances for the account, loads the AccountDelinquency
 * and bill type components on first read, and reaches the collections and lien components through
 * the AccountDelinquency component. It writes the ACCOUNTDELINQUENCY, DELINQUENCYHISTORY,
 * COLLECTIONS and lien tables with parameterized SQL. Keys of 1 or lower count as unset, and Init
 * seeds the collections, lien, bill type and history keys to 1 before either constructor fills
 * them. Each insert stores the new primary key back on the object, so later updates, history rows
 * and pending-state rows use it. The nested AccountDelinquencyBalance computes the entry balance
 * on first read and picks the comparison balance from the billing configuration.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Common
{
    using System;
    using System.Data;
    using System.Text;

    using Welririx.Core;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
    using Welririx.Core.ConfigurationNew.Derived.Billing;
    using Welririx.Core.Data;
    using Welririx.Billing.BillingCommon;

    /// <summary>
    /// This represents the AccountDelinquency class
    /// </summary>
    public class AccountDelinquency : IAccountDelinquencyBalance 
    {
        #region Fields
        /// <summary>
        /// Account having the delinquency.
        /// </summary>
        private readonly Account _account;

        /// <summary>
        /// Represents the account delinquency proxy.
        /// </summary>
        private IAccountDelinquency _accountDelinquency;

        /// <summary>
        /// Delinquency balance info, regarding this account delinquency.
        /// </summary>
        private readonly AccountDelinquencyBalance _balance;

        /// <summary>
        /// This indicates the AccountDelinquencyKey, forthis account.
        /// </summary>
        private int _accountDelinquencyKey = 1;

        /// <summary>
        /// This indicates the bill type.
        /// </summary>
        private IBillType _billType;

        /// <summary>
        /// This indicates the milestone entry datetime
        /// </summary>
        private DateTime _milestoneEntryDateTime = DateTime.Now;

        /// <summary>
        /// Run type. It can be either DELINQUENCYENTRY or DELINQUENCYEXIT.
        /// </summary>
        private DelinquencyRunType _runType;
        #endregion
        #region Properties

        /// <summary>
        /// This specifies the AccountDelinquencyKey.
        /// </summary>
        public int AccountDelinquencyKey
        {
            get
            {
                return _accountDelinquencyKey;
            }
            set
            {
                // Changing the key drops the cached component, so the next read of
                // AccountDelinquencyProxy loads the record for the new key instead of returning
                // the record for the old one.
                _accountDelinquency = null;
                _accountDelinquencyKey = value;
            }
        }

        /// <summary>
        /// This indictaes the related acount.
        /// </summary>
        public Account Account
        {
            get { return _account;}
        }

        /// <summary>
        /// This indicates the delinquency Histroy proxy.
        /// </summary>
        public IDelinquencyHistory DelinquencyHistory
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the last delinquency history key.
        /// If this is not assigned if DelinquencyHistory record is not inserted.
        /// </summary>
        public int LastDelinquencyHistoryKey
        {
            // Set only by InsertDelinquencyHistory when it gets a new key above 1; until then it
            // keeps the 1 that Init gives it.
            get;
            set;
        }

        /// <summary>
        /// This indicates the AccountDelinquency proxy,
        /// </summary>
        public IAccountDelinquency AccountDelinquencyProxy
        {
            get
            {
                // The component is not loaded yet.
                if (_accountDelinquency == null)
                {
                    // The component is created for the account's access user and loaded by the
                    // current AccountDelinquencyKey. A failed load goes to Assert. A no-data
                    // result leaves the field null, so each read repeats the load and returns null
                    // until a record with that key exists.
                    IAccountDelinquency temp = ServerApplication.NewComponent<IAccountDelinquency>(_account.AccessUser);
                    temp.AccountDelinquencyKey = AccountDelinquencyKey;
                    Result result = temp.LoadByKey();
                    result.Assert();
                    if (!result.IsNoDataFound)
                    {
                        _accountDelinquency = temp;
                    }
                }
                
                return _accountDelinquency;
            }
            set
            {
                _accountDelinquency = value;
                // Assigning a component also takes the key from it, and assigning null resets the
                // key to 1, the unset value the rest of the class tests for.
                _accountDelinquencyKey = _accountDelinquency != null ? _accountDelinquency.AccountDelinquencyKey : 1;
            }
        }

        /// <summary>
        /// Gets or sets the bill type key.
        /// This is used when AccountDelinquency database record is created.
        /// </summary>
        public int BillTypeKey
        {
            // Written to BILLTYPEKEY on both inserts, used as a filter in
            // GetLastDelinquencyHistoryKey, and used as the key when BillType loads on first read;
            // 1 means unset.
            get;
            set;
        }

        /// <summary>
        /// This indicates the bill type.
        /// </summary>
        public IBillType BillType
        {
            get
            {
                // The bill type hasn't been loaded/retrieved
                if (_billType == null)
                {
                    // The bill type is loaded by BillTypeKey on first read only. A failed or empty
                    // load is only published to the process log, so the property returns null and
                    // the next read tries the load again.
                    IBillType billType = ServerApplication.NewComponent<IBillType>(this.Account.AccessUser);

                    if (billType != null)
                    {
                        billType.BillTypeKey = BillTypeKey;
                        Result result = billType.LoadByKey();

                        if (result.IsSuccess && !result.IsNoDataFound)
                        {
                            _billType = billType;
                        }
                        else
                        {
                            ProcessLog.Publish("DelinqucyRun:BillType", "No BillType record found for the given=" + BillTypeKey);
                        }
                    }
                    else
                    {
                        ProcessLog.Publish("DelinqucyRun:BillType", "BillType object is null in BillType property");
                    }
                }

                return _billType;
            }
            set
            {
                _billType = value;
            }
        }

        /// <summary>
        /// This indicates the milestone entry datetime
        /// </summary>
        public DateTime MilestoneEntryDateTime
        {
            get
            {
                return _milestoneEntryDateTime;
            }
            set
            {
                _milestoneEntryDateTime = value;
            }
        }

        /// <summary>
        /// This indicates the account entry datetime.
        /// </summary>
        public DateTime EntryDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// This indicates the number of extension days.
        /// </summary>
        public int ExtensionDays
        {
            // Filled from the record in the proxy constructor; the insert and update methods write
            // EXTENSION as 0 and never use this value.
            get;
            set;
        }

        /// <summary>
        /// This specifies the milestone key.
        /// </summary>
        public int MilestoneKey
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies whether this is in hold, delinquency process.
        /// </summary>
        public bool IsInHold
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies the due date for a particular AccountDelinquency
        /// </summary>
        public DateTime MilestoneDueDate
        {
            get;
            set;
        }

        /// <summary>
        /// This defines the level of aggressiveness for the Milestone
        /// associated with this AccountDelinquency record.
        /// </summary>
        public string Level
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies the current state of the
        /// AccountDelinquency Component.
        /// </summary>
        public DelinquencyMSEntryReason State
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies the resolution when processing ADDRESSLIEN, PARCELLIEN and Collections
        /// </summary>
        public string Resolution
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies resolved employee.
        /// </summary>
        public string ResolvedBy
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies resolved datetime.
        /// </summary>
        public DateTime ResolveDate
        {
            get;
            set;
        }

        /// <summary>
        /// This specifies the IsLackOfFund for the Address/Parcel Liens 
        /// </summary>
        public bool IsLackOfFund
        {
            get;
            set;
        }

        /// <summary>
        /// This indicates the type of run. Whether the run is for DELINQUENCYENTRY
        /// or DELINQUENCYEXIT.
        /// </summary>
        public DelinquencyRunType RunType 
        {
            get
            {
                return _runType;
            }
            set
            {
                _runType = value;
            }
        }

        /// <summary>
        /// This represents the delinquency run criteria
        /// </summary>
        public IDelinquencyRunCriteria RunCriteria
        {
            // Must be set before any insert, update or UpdatePaymentPostingDate call, because
            // those read ProcessStartTime, RunKey or PaymentPostingDate from it.
            get;
            set;
        }

        /// <summary>
        /// This represents the next milestune date.
        /// </summary>
        public DateTime NextMilestoneDate
        {
            get;
            set;
        }
        #endregion
        #region Properties for Collections and Liens process
        /// <summary>
        /// This indicates whether the process is for collections or not
        /// </summary>

        public bool IsCollections 
        {
            get
            {
                // Collections counts only when a key above the unset value 1 has been assigned;
                // for example CollectionsKey 57 gives true and the Init value 1 gives false.
                return CollectionsKey > 1;
            }
        }

        public bool IsLiens
        {
            get
            {
                // Collections takes priority over liens: with CollectionsKey 57 and AddressLienKey
                // 12 this returns false, so the balance lookup and pending-state resolution follow
                // the collections path.
                return !IsCollections && (AddressLienKey > 1 || ParcelLienKey > 1);
            }
        }

        private bool IsCollectionsOrLiens 
        {
            get
            {
                // InsertDelinquencyHistory uses this to decide which run-key column gets the run
                // key and whether the RESOLUTION column is added.
                return IsCollections || IsLiens;
            }
        }

        public int AddressLienKey
        {
            get;
            set;
        }

        public int ParcelLienKey
        {
            get;
            set;
        }

        public int CollectionsKey
        {
            get;
            set;
        }

        public ICollections CollectionsProxy
        {
            get
            {
                // These properties read through AccountDelinquencyProxy, which returns null when
                // no AccountDelinquency record exists for the current key, so the record must
                // exist before they are used.
                return AccountDelinquencyProxy.Collections;
            }
        }

        public Welririx.Property.IAddressLien AddressLienProxy
        {
            get
            {
                return AccountDelinquencyProxy.AddressLien;
            }
        }

        public Welririx.Property.IParcelLien ParcelLienProxy
        {
            get
            {
                return AccountDelinquencyProxy.ParcelLien;    
            }
        }
        #endregion
        #region IAccountDelinquencyBalance Members
        /// <summary>
        /// Gets or sets the delinquent balance of this AccountDelinquency.
        /// It is set/get by Delinquency Run Engine.
        /// </summary>
        public decimal DelinquentBalance
        {
            // The balance values live in the nested balance object, so the run engine and
            // GetComparisonBalance read and write the same numbers.
            get { return _balance.DelinquentBalance; }
            set { _balance.DelinquentBalance = value; }
        }

        /// <summary>
        /// Gets or sets the Delinquency entry amount.This is added to the 
        /// DelinquentBalance to determine if this account qualifies for
        /// newly moving to any parent milestone.
        /// </summary>
        public decimal EntryAmount
        {
            get { return _balance.EntryAmount; }
            set { _balance.EntryAmount = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Delinquency entry balance for this
        /// By default this is set to NullDefault.DecimalDefault, and will be re-assigned
        /// when we get an EntryBalance.
        /// </summary>
        /// <returns>The value of the Delinquency entry balance for this</returns>
        public decimal EntryBalance
        {
            // The first read may run a database lookup that computes the entry balance and asserts
            // on failure; later reads return the stored value.
            get { return _balance.EntryBalance; }
            set { _balance.EntryBalance = value; }
        }

        /// <summary>
        /// This indicates the comparison balance.
        /// </summary>
        public decimal ComparisonBalance
        {
            // Computed again on every read from the billing configuration and the current keys;
            // nothing is stored.
            get { return _balance.GetComparisonBalance(); }
        }
        #endregion
        #region Contructor
        /// <summary>
        /// Constructor.
        /// It initializes the important fields.
        /// </summary>
        public AccountDelinquency(int accountDelinquencyKey, Account account)
        {
            // Init runs first, so State starts at Default and every related key starts at 1; the
            // caller's value then replaces only the delinquency key.
            Init();

            this._accountDelinquencyKey = accountDelinquencyKey;
            this._account = account;
            // The balance object reads the account and keys through this instance, so it is
            // created only after _account has been assigned.
            this._balance = new AccountDelinquencyBalance(this);
        }

        /// <summary>
        /// This constructor sets the important fields from the given accountDelinquency proxy.
        /// </summary>
        /// <param name="accountDelinquency"></param>
        public AccountDelinquency(IAccountDelinquency accountDelinquency, Account account)
        {
            Init();

            _accountDelinquencyKey = accountDelinquency.AccountDelinquencyKey;
            this._account = account;
            this._balance = new AccountDelinquencyBalance(this);
            // Setting the component through the property keeps it as the cached value and takes
            // the key from it again, so the next read does not reload the record.
            this.AccountDelinquencyProxy = accountDelinquency;

            // Each related key is read from the component's child objects, so its AddressLien,
            // BillType, Milestone, Collections and ParcelLien must all be present when this
            // constructor runs.
            AddressLienKey = accountDelinquency.AddressLien.LienKey;
            BillTypeKey = accountDelinquency.BillType.BillTypeKey;
            IsInHold = accountDelinquency.IsInHold;
            MilestoneEntryDateTime = accountDelinquency.MilestoneEntryDate;
            EntryDateTime = accountDelinquency.DelinquencyEntryDate;
            EntryAmount = accountDelinquency.DelinquencyEntryAmount;
            ExtensionDays = accountDelinquency.ExtensionDays;
            MilestoneKey = accountDelinquency.Milestone.MilestoneKey;
            MilestoneDueDate = accountDelinquency.MilestoneDueDate;
            Level = accountDelinquency.Level;
            CollectionsKey = accountDelinquency.Collections.CollectionsKey;
            AddressLienKey = accountDelinquency.AddressLien.LienKey;
            ParcelLienKey = accountDelinquency.ParcelLien.LienKey;

            // The delinquent balance is taken from the current account balance.
            decimal delinquentBalance = 0;
            // The delinquent balance is computed as of the current time, and the returned Result
            // is passed to Assert with this message before the value is stored.
            accountDelinquency.GetDelinquentBalance(DateTime.Now, ref delinquentBalance).Assert("Error in AccountDelinquency constructor.");
            this.DelinquentBalance = delinquentBalance;
        }

        /// <summary>
        /// This method initializes the few fields.
        /// </summary>
        private void Init()
        {
            State = DelinquencyMSEntryReason.Default;

            // 1 is the unset value for these keys; IsCollections, IsLiens, the resolve methods and
            // the pending-state logic all test for values above 1.
            CollectionsKey = 1;
            AddressLienKey = 1;
            ParcelLienKey = 1;
            BillTypeKey = 1;
            LastDelinquencyHistoryKey = 1;
        }
        #endregion
        #region Methods

        /// <summary>
        /// This is used to insert the required delinquency history.
        /// </summary>
        /// <param name="milestone">This represents the delinquency milestone.</param>
        /// <param name="entryReason">This indicates the delinquency entry reason.</param>
        /// <param name="resolutionCode">This represents the delinquency resolution code.</param>
        /// <param name="resolvedBy">This represents the delinquency resolved by.</param>
        /// <param name="resolvedDate">This represents the delinquency resolved date.</param>
        /// <returns>Returns Result and assign last inserted delinquency history key.</returns>

        public Result InsertDelinquencyHistory(Milestone milestone, DelinquencyMSEntryReason entryReason, string resolutionCode, string resolvedBy, DateTime? resolvedDate)
        {
            // Builds the column list, the placeholder list and the parameter collection side by
            // side, so a column added to one of them needs a matching entry in the other two in
            // the same position.
            DelinquencyContext.TimeLogger.StartLog("InsertDelinquencyHistory");

            Result result = Result.Success;

            CDBProvider provider = this.Account.AccessUser.GetProvider();
            // Starts at the unset value 1. On Oracle it is filled before the insert, on SQL Server
            // it is read back after the insert, and on any other platform it stays 1.
            int delinquencyHistoryKey = 1;


            StringBuilder columns = new StringBuilder();
            StringBuilder insertQueryParams = new StringBuilder();
            DBParameterCollection parameters = new DBParameterCollection();

            if (provider.PlatformVendor == PlatformVendor.Oracle)
            {
                // On Oracle the key is fetched before the insert and placed as a literal at the
                // start of the values, with its column at the start of the column list.
                result += DatabaseOperations.GetOraclePrimaryKey("DELINQUENCYHISTORY", this.Account.AccessUser, ref delinquencyHistoryKey);

                columns.Append("DELINQUENCYHISTORYKEY, ");
                insertQueryParams.Append(delinquencyHistoryKey + ", ");
            }

            columns.Append(" ACCOUNTKEY, ADDBY, ADDDTTM, MILESTONEENTRYDATE, DELINQUENCYENTRYBALANCE, ");
            columns.Append(" DELINQUENCYENTRYDATE, EXTENSION, DELINQUENCYENTRYAMOUNT, MILESTONEKEY, MILESTONEDUEDATE, ");
            columns.Append(" HOLDFLAG, BILLTYPEKEY, DELINQUENCYLEVEL, DELINQUENCYRUNKEY, MILESTONEENTRYREASON, DELINQUENTAMOUNT,");
            columns.Append(" ADDRESSLIENKEY, PARCELLIENKEY, COLLECTIONSKEY, COLLECTIONSRUNKEY");

            insertQueryParams.Append(" @ACCOUNTKEY, @ADDBY, @ADDDTTM, @MILESTONEENTRYDATE,@DELINQUENCYENTRYBALANCE, ");
            insertQueryParams.Append(" @DELINQUENCYENTRYDATE, @EXTENSION, @DELINQUENCYENTRYAMOUNT, @MILESTONEKEY, @MILESTONEDUEDATE, ");
            insertQueryParams.Append(" @HOLDFLAG, @BILLTYPEKEY, @DELINQUENCYLEVEL, @DELINQUENCYRUNKEY, @MILESTONEENTRYREASON, @DELINQUENTAMOUNT,");
            insertQueryParams.Append(" @ADDRESSLIENKEY, @PARCELLIENKEY, @COLLECTIONSKEY, @COLLECTIONSRUNKEY");

            parameters.Add(new DBParameter("@ACCOUNTKEY", this.Account.AccountKey, DbType.Int32));
            parameters.Add(new DBParameter("@ADDBY", this.Account.AccessUser.UserName, DbType.String));
            parameters.Add(new DBParameter("@ADDDTTM", DateTime.Now, DbType.DateTime));
            // The milestone entry date is the run's process start time rather than the current
            // clock, so all rows written in one run share it.
            parameters.Add(new DBParameter("@MILESTONEENTRYDATE", this.RunCriteria.ProcessStartTime, DbType.DateTime));
            parameters.Add(new DBParameter("@DELINQUENCYENTRYBALANCE", this.EntryBalance, DbType.Currency));
            parameters.Add(new DBParameter("@DELINQUENCYENTRYDATE", this.EntryDateTime, DbType.DateTime));
            // A new history row always gets 0 extension days, whatever ExtensionDays holds.
            parameters.Add(new DBParameter("@EXTENSION", 0, DbType.Int32));
            parameters.Add(new DBParameter("@DELINQUENCYENTRYAMOUNT", this.EntryAmount, DbType.Currency));
            parameters.Add(new DBParameter("@MILESTONEKEY", milestone.MilestoneProxy.MilestoneKey, DbType.Int32));

            DateTime milestoneDueDate;
            // The due date comes from the milestone; its Result is folded into result, and a
            // failure here keeps the insert from running further down.
            result += milestone.CalculateDueDate(out milestoneDueDate);

            parameters.Add(new DBParameter("@MILESTONEDUEDATE", milestoneDueDate, DbType.DateTime));
            // The hold state is stored as the character Y or N.
            parameters.Add(new DBParameter("@HOLDFLAG", this.IsInHold ? "Y" : "N"));
            parameters.Add(new DBParameter("@BILLTYPEKEY", this.BillTypeKey, DbType.Int32));
            parameters.Add(new DBParameter("@DELINQUENCYLEVEL", milestone.MilestoneProxy.Level));

            // A plain delinquency puts the run key into DELINQUENCYRUNKEY, while collections or
            // liens put it into COLLECTIONSRUNKEY; the other column gets the unset value 1.
            if (!this.IsCollectionsOrLiens)
            {
                parameters.Add(new DBParameter("@DELINQUENCYRUNKEY", this.RunCriteria.RunKey, DbType.Int32));
                parameters.Add(new DBParameter("@COLLECTIONSRUNKEY", 1, DbType.Int32));
            }
            else
            {
                parameters.Add(new DBParameter("@COLLECTIONSRUNKEY", this.RunCriteria.RunKey, DbType.Int32));
                parameters.Add(new DBParameter("@DELINQUENCYRUNKEY", 1, DbType.Int32));
            }

            // The entry reason is stored as the single character whose code equals the enum
            // member's integer value.
            parameters.Add(new DBParameter("@MILESTONEENTRYREASON", Convert.ToChar((int)entryReason).ToString()));
            parameters.Add(new DBParameter("@DELINQUENTAMOUNT", this.DelinquentBalance, DbType.Currency));
            parameters.Add(new DBParameter("@ADDRESSLIENKEY", this.AddressLienKey, DbType.Int32));
            parameters.Add(new DBParameter("@PARCELLIENKEY", this.ParcelLienKey, DbType.Int32));
            parameters.Add(new DBParameter("@COLLECTIONSKEY", this.CollectionsKey, DbType.Int32));

            /*
            * Here, resolvedBy is for Collections, resolution is for Address and Parcel lien.
            * DELINQUENCYHISTORY table may not contain RESOLUTION column for collections.
            * Insertion may fail. So, doing the following.
            */
            if (resolvedDate != null && resolvedDate != NullDefault.DateTimeDefault)
            {
                // The resolution columns are added only for a real resolved date, that is not null
                // and not NullDefault.DateTimeDefault. RESOLVEDBY is taken from the access user's
                // employee ID.
                columns.Append(", RESOLVEDBY, RESOLVEDDATE");
                insertQueryParams.Append(", @RESOLVEDBY, @RESOLVEDDATE");
                parameters.Add(new DBParameter("@RESOLVEDBY", this.Account.AccessUser.Employee.EmployeeID));
                parameters.Add(new DBParameter("@RESOLVEDDATE", resolvedDate, DbType.DateTime));

                if (!IsCollectionsOrLiens)
                {
                    // RESOLUTION is written only for a plain delinquency, never for collections or
                    // liens, as the note above describes.
                    columns.Append(", RESOLUTION");
                    insertQueryParams.Append(", @RESOLUTION");
                    parameters.Add(new DBParameter("@RESOLUTION", resolutionCode));
                }
            }

            // On SQL Server the statement ends with a SELECT SCOPE_IDENTITY() call so the same
            // execution returns the new key; on other platforms nothing is appended.
            string query = string.Format("INSERT INTO BILLING.DELINQUENCYHISTORY ( {0} ) VALUES ( {1} ){2}", columns.ToString(), insertQueryParams.ToString(), AppendForSqlServer());

            // No SQL runs when the Oracle key fetch or the due-date calculation has already
            // failed.
            if (result.IsSuccess)
            {
                // SQL Server needs the call that reads the identity back; other platforms already
                // have the key or do not get one.
                if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
                {
                    result += DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey(query, parameters, this.Account.AccessUser, ref delinquencyHistoryKey);
                }
                else
                {
                    result += DatabaseOperations.ExecuteNonSelectQuery(query, parameters, this.Account.AccessUser);
                }
            }

            // The key is kept only when the insert succeeded and a real key came back. Otherwise
            // LastDelinquencyHistoryKey keeps its previous value, for example 1 on a platform that
            // is neither Oracle nor SQL Server.
            if (result.IsSuccess && delinquencyHistoryKey > 1) 
            {
                LastDelinquencyHistoryKey = delinquencyHistoryKey;
            }

            // The method has no early return, so this stop always pairs with the StartLog at the
            // top when no exception is thrown, even after a failed step.
            DelinquencyContext.TimeLogger.StopLog("InsertDelinquencyHistory");

            return result;
        }

        /// <summary>
        /// The insert methods add this suffix to their statements and use
        /// ExecuteNonSelectAndGetPrimaryKey to read it on SQL Server; every other platform gets an
        /// empty string.
        /// </summary>
        private string AppendForSqlServer()
        {
            if (this.Account.AccessUser.GetProvider().PlatformVendor != PlatformVendor.SqlServer)
            {
                return "";
            }

            return ";SELECT SCOPE_IDENTITY();";
        }
        /// <summary>
        /// This gets the last delinquency history key.
        /// </summary>
        /// <param name="lastDelinquencyHistoryKey">This represents the last delinquency history key.</param>
        /// <returns>Returns Result</returns>
        public Result GetLastDelinquencyHistoryKey(out int lastDelinquencyHistoryKey)
        {
            // Defaults to the unset value 1, so a failed query or an empty data set reports no
            // history key.
            lastDelinquencyHistoryKey = 1;

            DBParameterCollection parameters = new DBParameterCollection();
            parameters.Add(new DBParameter("@BILLTYPEKEY", this.BillTypeKey, DbType.Int32));
            parameters.Add(new DBParameter("@COLLECTIONSKEY", this.CollectionsKey, DbType.Int32));
            parameters.Add(new DBParameter("@ADDRESSLIENKEY", this.AddressLienKey, DbType.Int32));
            parameters.Add(new DBParameter("@PARCELLIENKEY", this.ParcelLienKey, DbType.Int32));
            parameters.Add(new DBParameter("@ACCOUNTKEY", this.Account.AccountKey, DbType.Int32));
            // Takes the highest history key for the account that matches all five keys, which is
            // the newest row for this bill type and collections or lien combination.
            string queryForHisrotyKey = @"SELECT MAX(DELINQUENCYHISTORYKEY) FROM BILLING.DELINQUENCYHISTORY
WHERE ACCOUNTKEY=@ACCOUNTKEY AND BILLTYPEKEY=@BILLTYPEKEY
AND COLLECTIONSKEY=@COLLECTIONSKEY AND ADDRESSLIENKEY=@ADDRESSLIENKEY
AND PARCELLIENKEY=@PARCELLIENKEY";

            Result result = Result.Success;
            DataSet delinquencyHistoryData = null;

            result += DatabaseOperations.ExecuteSelectQuery(queryForHisrotyKey, parameters, this.Account.AccessUser, ref delinquencyHistoryData);

            // The value is read only when the query succeeded and returned a table with at least
            // one row.
            if (result.IsSuccess && delinquencyHistoryData != null && delinquencyHistoryData.Tables.Count > 0 && delinquencyHistoryData.Tables[0].Rows.Count > 0)
            {
                lastDelinquencyHistoryKey = Welririx.Core.Converter.CastToInt(delinquencyHistoryData.Tables[0].Rows[0][0]);
            }

            return result;
        }

        /// <summary>
        /// This updates the history data with passed postdttm. This is used for auto-deccommision
        /// and autoreapplycredit. For these processes we have to update the posting date
        /// through this query.
        /// </summary>
        public Result UpdatePaymentPostingDate(int initialHistoryKeyForRun)
        {
            Result result = Result.Success;

            DBParameterCollection parameters = new DBParameterCollection();
            // Writes the run's payment posting date onto the single history row given by
            // initialHistoryKeyForRun, usually a key saved at the start of the run.
            parameters.Add(new DBParameter("@POSTDTTM", this.RunCriteria.PaymentPostingDate, DbType.DateTime));
            parameters.Add(new DBParameter("@HISTORYKEY", initialHistoryKeyForRun, DbType.Int32));

            string updateQuery = "UPDATE BILLING.DELINQUENCYHISTORY SET AUTODECANDRESPAYPOSTDTTM=@POSTDTTM WHERE DELINQUENCYHISTORYKEY=@HISTORYKEY";

            result += DatabaseOperations.ExecuteNonSelectQuery(updateQuery.ToString(), parameters, this.Account.AccessUser);

            return result;
        }

        /// <summary>
        /// This inserts/enters the given account to the delinquecny sstem, in the AccountDelinquency table.
        /// </summary>
        /// <returns>Returns Result</returns>
        public Result InsertAccountDelinquency(Milestone milestone)
        {
            // Uses the same column, placeholder and parameter pattern as InsertDelinquencyHistory,
            // so the three lists must be changed together.
            DelinquencyContext.TimeLogger.StartLog("InsertAccountDelinquency");

            Result result = Result.Success;

            StringBuilder coluumns = new StringBuilder();
            StringBuilder insertQueryParams = new StringBuilder();
            DBParameterCollection parameters = new DBParameterCollection();

            // Starts at 1 and is filled from the Oracle key call before the insert or from the SQL
            // Server identity after it.
            int accDeqKey = 1;

            if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                // On Oracle the key is fetched first and written into the values as a literal at
                // the start of the list.
                result += DatabaseOperations.GetOraclePrimaryKey("ACCOUNTDELINQUENCY", this.Account.AccessUser, ref accDeqKey);
                coluumns.Append("ACCOUNTDELINQUENCYKEY, ");
                insertQueryParams.Append(accDeqKey + ", ");
            }

            coluumns.Append(" ACCOUNTKEY, ADDBY, ADDDTTM, MILESTONEENTRYDATE, DELINQUENCYENTRYDATE, DELINQUENCYENTRYAMOUNT, ");
            coluumns.Append(" EXTENSION, MILESTONEKEY, MILESTONEDUEDATE, BILLTYPEKEY, DELINQUENCYLEVEL,COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY, NEXTMILESTONEDATE");

            insertQueryParams.Append(" @ACCOUNTKEY, @ADDBY, @ADDDTTM, @MILESTONEENTRYDATE, @DELINQUENCYENTRYDATE, @DELINQUENCYENTRYAMOUNT, ");
            insertQueryParams.Append(" @EXTENSION, @MILESTONEKEY, @MILESTONEDUEDATE, @BILLTYPEKEY, @DELINQUENCYLEVEL, @COLLECTIONSKEY, @ADDRESSLIENKEY, @PARCELLIENKEY, @NEXTMILESTONEDATE");

            parameters.Add(new DBParameter("@ACCOUNTKEY", this.Account.AccountKey, DbType.Int32));
            parameters.Add(new DBParameter("@ADDBY", this.Account.AccessUser.UserName));
            parameters.Add(new DBParameter("@ADDDTTM", DateTime.Now, DbType.DateTime));
            // The milestone entry date comes from the run start time. The delinquency entry date
            // is EntryDateTime, as the history row has it: the entry time, or the original entry
            // date that a re-entry carries over.
            parameters.Add(new DBParameter("@MILESTONEENTRYDATE", this.RunCriteria.ProcessStartTime, DbType.DateTime));
            parameters.Add(new DBParameter("@DELINQUENCYENTRYDATE", this.EntryDateTime, DbType.DateTime));
            parameters.Add(new DBParameter("@DELINQUENCYENTRYAMOUNT", this.EntryAmount, DbType.Currency));
            // EXTENSION starts at 0 for a new record, whatever ExtensionDays holds.
            parameters.Add(new DBParameter("@EXTENSION", 0, DbType.Int32));
            parameters.Add(new DBParameter("@MILESTONEKEY", milestone.MilestoneProxy.MilestoneKey, DbType.Int32));

            DateTime dueDate = NullDefault.DateTimeDefault;
            result += milestone.CalculateDueDate(out dueDate);

            parameters.Add(new DBParameter("@MILESTONEDUEDATE", dueDate, DbType.DateTime));
            parameters.Add(new DBParameter("@BILLTYPEKEY", this.BillTypeKey, DbType.Int32));
            parameters.Add(new DBParameter("@DELINQUENCYLEVEL", milestone.MilestoneProxy.Level));
            parameters.Add(new DBParameter("@COLLECTIONSKEY", this.CollectionsKey, DbType.Int32));
            parameters.Add(new DBParameter("@ADDRESSLIENKEY", this.AddressLienKey, DbType.Int32));
            parameters.Add(new DBParameter("@PARCELLIENKEY", this.ParcelLienKey, DbType.Int32));
            // The next milestone date is based on MilestoneEntryDateTime, which is the
            // construction time unless set otherwise, while MILESTONEENTRYDATE itself is the run's
            // process start time.
            parameters.Add(new DBParameter("@NEXTMILESTONEDATE", milestone.GetNextMilestoneDate(MilestoneEntryDateTime, this), DbType.DateTime));

            string query = string.Format("INSERT INTO BILLING.ACCOUNTDELINQUENCY( {0} ) VALUES ( {1} ){2}", coluumns.ToString(), insertQueryParams.ToString(), AppendForSqlServer());

            // The insert runs only if the Oracle key fetch and the due-date calculation both
            // succeeded.
            if (result.IsSuccess)
            {
                if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
                {
                    result += DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey(query, parameters, this.Account.AccessUser, ref accDeqKey);
                }
                else
                {
                    result += DatabaseOperations.ExecuteNonSelectQuery(query, parameters, this.Account.AccessUser);
                }
            }

            if (result.IsSuccess && accDeqKey > 1)
            {
                // The new key is written to the field directly rather than through the setter, so
                // a component cached earlier is not dropped here.
                _accountDelinquencyKey = accDeqKey;
            }

            DelinquencyContext.TimeLogger.StopLog("InsertAccountDelinquency");

            return result;
        }

        /// <summary>
        /// This updates the AccountDelinquency record with the given milestone.
        /// </summary>
        /// <returns>Returns Result</returns>
        public Result UpdateAccountDelinquency(Milestone milestone)
        {
            DelinquencyContext.TimeLogger.StartLog("UpdateAccountDelinquency");

            StringBuilder query = new StringBuilder();

            DBParameterCollection parameters = new DBParameterCollection();

            // Moves the existing record to the given milestone. The entry date, milestone key,
            // level, due date and next milestone date are replaced, and EXTENSION goes back to 0
            // on the row matching AccountDelinquencyKey.
            query.Append(" UPDATE BILLING.ACCOUNTDELINQUENCY SET MILESTONEENTRYDATE=@MILESTONEENTRYDATE, MILESTONEKEY=@MILESTONEKEY,MODBY=@MODBY,DELINQUENCYLEVEL=@DELINQUENCYLEVEL,MILESTONEDUEDATE=@MILESTONEDUEDATE,NEXTMILESTONEDATE=@NEXTMILESTONEDATE, ");
            query.Append(" MODDTTM=@MODDTTM, EXTENSION = 0 WHERE ACCOUNTDELINQUENCYKEY=@ACCOUNTDELINQUENCYKEY ");

            DateTime dueDate = NullDefault.DateTimeDefault;
            Result result = Result.Success;
            // The due date is computed first, and a failure here keeps the update from running.
            result += milestone.CalculateDueDate(out dueDate);

            parameters.Add(new DBParameter("@MILESTONEDUEDATE", dueDate, DbType.DateTime));
            parameters.Add(new DBParameter("@MILESTONEENTRYDATE", this.RunCriteria.ProcessStartTime, DbType.DateTime));
            parameters.Add(new DBParameter("@MILESTONEKEY", milestone.MilestoneProxy.MilestoneKey, DbType.Int32));
            parameters.Add(new DBParameter("@MODBY", this.Account.AccessUser.UserName));
            parameters.Add(new DBParameter("@MODDTTM", DateTime.Now, DbType.DateTime));
            parameters.Add(new DBParameter("@DELINQUENCYLEVEL", milestone.MilestoneProxy.Level));
            parameters.Add(new DBParameter("@ACCOUNTDELINQUENCYKEY", this.AccountDelinquencyKey, DbType.Int32));
            // Unlike InsertAccountDelinquency, the next milestone date here is based on the run's
            // process start time.
            parameters.Add(new DBParameter("@NEXTMILESTONEDATE", milestone.GetNextMilestoneDate(this.RunCriteria.ProcessStartTime, this), DbType.DateTime));

            if (result.IsSuccess)
            {
                result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), parameters, this.Account.AccessUser);
            }

            // This is set to nullto re-retriev from the database
            _accountDelinquency = null;

            DelinquencyContext.TimeLogger.StopLog("UpdateAccountDelinquency");

            return result;
        }

        /// <summary>
        /// This deletes the given AccountDelinquency record.
        /// </summary>
        /// <returns>Returns Result</returns>
        public Result DeleteAccountDelinquency()
        {
            Result result = Result.Success;

            StringBuilder query = new StringBuilder();
            DBParameterCollection parameters = new DBParameterCollection();
            // The row is deleted by AccountDelinquencyKey, and the cached component is dropped
            // only when the delete succeeds; the key itself is kept on the object.
            parameters.Add(new DBParameter("@ACCOUNTDELINQUENCYKEY", this.AccountDelinquencyKey, DbType.Int32));
            query.Append(" DELETE FROM BILLING.ACCOUNTDELINQUENCY WHERE ACCOUNTDELINQUENCYKEY=@ACCOUNTDELINQUENCYKEY");

            result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), parameters, this.Account.AccessUser);

            if (result.IsSuccess)
            {
                _accountDelinquency = null;
            }

            return result;
        }

        #region Collections , Address/Parcel Lien Creation

        /// <summary>
        /// This inserts the account collections
        /// </summary>
        /// <returns>Result</returns>
        public Result InsertAccountCollection(Milestone milestone)
        {
            // Creates a COLLECTIONS row for the collections agency of the milestone's scheme,
            // dated at the run's process start time. It then records a pending state under the new
            // key for each line item of the account.
            Result result = Result.Success;
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            int collectionsKey = 1;

            DBParameterCollection basePathParameters = new DBParameterCollection();
            basePathParameters.Add(new DBParameter("@ADDBY", this.Account.AccessUser.UserName, DbType.String));
            // The agency key comes from milestone.MilestoneProxy.Scheme.CollectionsAgency, so that
            // chain must be loaded on the milestone passed in.
            basePathParameters.Add(new DBParameter("@COLLECTIONSAGENCYKEY", milestone.MilestoneProxy.Scheme.CollectionsAgency.IdentityKey, DbType.Int32));
            basePathParameters.Add(new DBParameter("@COLLECTIONSDATE", this.RunCriteria.ProcessStartTime, DbType.DateTime));
            basePathParameters.Add(new DBParameter("@INITIATEDBY", this.Account.AccessUser.Employee.EmployeeID, DbType.String));

            // queryParameters and basePathParameters refer to the same collection, so the status
            // parameters added below are also sent with the insert.
            DBParameterCollection queryParameters = basePathParameters;
            // The status columns are used only when the account has a collections status other
            // than NullDefault.StringDefault. The three checks in this method must agree so that
            // columns, placeholders and parameters line up.
            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                basePathParameters.Add(new DBParameter("@COLLECTIONSSTATUS", this.Account.CollectionsStatus, DbType.String));
                basePathParameters.Add(new DBParameter("@COLLECTIONSSTATUSDATE", this.RunCriteria.ProcessStartTime, DbType.DateTime));
            }

            if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                result += DatabaseOperations.GetOraclePrimaryKey("COLLECTIONS", this.Account.AccessUser, ref collectionsKey);
                columns.Append(" COLLECTIONSKEY, ");
                values.Append(collectionsKey + ", ");
            }

            columns.Append(" ADDBY, COLLECTIONSAGENCYKEY, COLLECTIONSDATE, INITIATEDBY");

            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                columns.Append(", COLLECTIONSSTATUS, COLLECTIONSSTATUSDATE ");
            }

            values.Append(" @ADDBY, @COLLECTIONSAGENCYKEY, @COLLECTIONSDATE, @INITIATEDBY ");
            
            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                values.Append(", @COLLECTIONSSTATUS, @COLLECTIONSSTATUSDATE ");
            }

            #region Insert Statement
            string insertCollections = string.Format("INSERT INTO BILLING.COLLECTIONS ( {0} ) VALUES ( {1} ){2}", columns.ToString(), values.ToString(), AppendForSqlServer());

            if (result.IsSuccess)
            {
                if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
                {
                    result += DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey(insertCollections, queryParameters, this.Account.AccessUser, ref collectionsKey);
                }
                else
                {
                    result += DatabaseOperations.ExecuteNonSelectQuery(insertCollections, queryParameters, this.Account.AccessUser);
                }
            }
            #endregion

            // Pending states are written only once a real key above 1 is known, and their Result
            // is folded into the one returned.
            if (result.IsSuccess && collectionsKey > 1)
            {
                this.CollectionsKey = collectionsKey;
                result += ProcessForLineItemPendingState(this.CollectionsKey, LineItemPendingStatus.Collections);
            }

            return result;
        }

        /// <summary>
        /// Parcel-based accounts get a parcel lien and all other accounts get an address lien,
        /// never both in one call.
        /// </summary>
        public Result InsertAccountLiens()
        {
            Result result = Result.Success;
            if (!this.Account.IsParcelBasedAccount)
            {
                result += InsertAddressLiens();
            }
            else
            {
                result += InsertParcelLiens();
            }
            return result;
        }

        /// <summary>
        /// Address lien
        /// </summary>
        /// <returns></returns>
        private Result InsertAddressLiens()
        {
            Result result = Result.Success;
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            int liensKey = 1;

            DBParameterCollection basePathParameters = new DBParameterCollection();
            // Needs the account component's Address to be loaded. The lien amount is the current
            // DelinquentBalance and the filing date is the run's process start time.
            basePathParameters.Add(new DBParameter("@AddressKey", this.Account.AccountProxy.Address.AddressKey, DbType.Int32));
            basePathParameters.Add(new DBParameter("@ADDBY", this.Account.AccessUser.UserName, DbType.String));
            basePathParameters.Add(new DBParameter("@FILINGBY", this.Account.AccessUser.Employee.EmployeeID, DbType.String));
            basePathParameters.Add(new DBParameter("@LIENAMT", this.DelinquentBalance, DbType.Decimal));
            basePathParameters.Add(new DBParameter("@FILINGDTTM", this.RunCriteria.ProcessStartTime, DbType.DateTime));

            DBParameterCollection queryParameters = basePathParameters;
            // FILINGSTAT and its parameter are added only when the account has a collections
            // status; the column and placeholder checks below must stay in step with this one.
            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                basePathParameters.Add(new DBParameter("@FILINGSTAT", this.Account.CollectionsStatus, DbType.String));
            }

            if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                // The Oracle key for PROPERTY.ADDRLIEN comes from the schema-and-table form of
                // GetOraclePrimaryKey and goes first in the values list.
                result += DatabaseOperations.GetOraclePrimaryKey("PROPERTY", "ADDRLIEN", this.Account.AccessUser, ref liensKey);
                columns.Append(" LIENKEY, ");
                values.Append(liensKey + ", ");
            }

            columns.Append("ADDRKEY, ADDBY,  FILINGBY, LIENAMT, FILINGDTTM");
            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                columns.Append(", FILINGSTAT");
            }

            values.Append("@AddressKey, @ADDBY, @FILINGBY, @LIENAMT, @FILINGDTTM");
            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                values.Append(", @FILINGSTAT");
            }

            #region Insert Address Lien
            string insertAddressLien = string.Format("INSERT INTO PROPERTY.ADDRLIEN ( {0} ) VALUES ( {1} ){2}", columns.ToString(), values.ToString(), AppendForSqlServer());

            if (result.IsSuccess)
            {
                if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
                {
                    result += DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey(insertAddressLien, queryParameters, this.Account.AccessUser, ref liensKey);
                }
                else 
                {
                    result += DatabaseOperations.ExecuteNonSelectQuery(insertAddressLien, queryParameters, this.Account.AccessUser);
                }
            }
            #endregion

            if (result.IsSuccess && liensKey > 1)
            {
                // Setting AddressLienKey makes IsLiens true unless a collections key is also set,
                // which changes how the entry balance is computed afterwards.
                this.AddressLienKey = liensKey;
                result += ProcessForLineItemPendingState(this.AddressLienKey, LineItemPendingStatus.AddressLien);
            }

            return result;
        }

        /// <summary>
        /// Parcel lien
        /// </summary>
        /// <returns>Result</returns>
        private Result InsertParcelLiens()
        {
            Result result = Result.Success;
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            int liensKey = 1;

            DBParameterCollection basePathParameters = new DBParameterCollection();
            // Same flow as the address lien against PROPERTY.PARCELLIEN, keyed by the account
            // component's parcel key; here the status column, placeholder and parameter are added
            // in one block.
            basePathParameters.Add(new DBParameter("@PARCELKEY", this.Account.AccountProxy.Parcel.ParcelKey, DbType.Int32));
            basePathParameters.Add(new DBParameter("@ADDBY", this.Account.AccessUser.UserName, DbType.String));
            basePathParameters.Add(new DBParameter("@FILINGBY", this.Account.AccessUser.Employee.EmployeeID, DbType.String));
            basePathParameters.Add(new DBParameter("@LIENAMT", this.DelinquentBalance, DbType.Decimal));
            basePathParameters.Add(new DBParameter("@FILINGDTTM", this.RunCriteria.ProcessStartTime, DbType.DateTime));

            DBParameterCollection queryParameters = basePathParameters;

            if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                result += DatabaseOperations.GetOraclePrimaryKey("PROPERTY", "PARCELLIEN", this.Account.AccessUser, ref liensKey);
                columns.Append(" LIENKEY, ");
                values.Append(liensKey + ", ");
            }

            columns.Append("PARCELKEY, ADDBY,  FILINGBY, LIENAMT, FILINGDTTM");
            values.Append("@PARCELKEY, @ADDBY, @FILINGBY, @LIENAMT, @FILINGDTTM");

            if (this.Account.CollectionsStatus != NullDefault.StringDefault)
            {
                columns.Append(", FILINGSTAT");
                values.Append(", @FILINGSTAT");
                basePathParameters.Add(new DBParameter("@FILINGSTAT", this.Account.CollectionsStatus, DbType.String));
            }

            #region Insert Parcel Lien
            string insertParcelLien = string.Format("INSERT INTO PROPERTY.PARCELLIEN ( {0} ) VALUES ( {1} ){2}", columns.ToString(), values.ToString(), AppendForSqlServer());

            if (result.IsSuccess)
            {
                if (this.Account.AccessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
                {
                    result += DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey(insertParcelLien, queryParameters, this.Account.AccessUser, ref liensKey);
                }
                else
                {
                    result += DatabaseOperations.ExecuteNonSelectQuery(insertParcelLien, queryParameters, this.Account.AccessUser);
                }
            }
            #endregion

            if (result.IsSuccess && liensKey > 1)
            {
                // The new key goes into ParcelLienKey, and pending states for the account's line
                // items are recorded under it.
                this.ParcelLienKey = liensKey;
                result += ProcessForLineItemPendingState(this.ParcelLienKey, LineItemPendingStatus.ParcelLiens);
            }

            return result;
        }

        /// <summary>
        /// This will create line item pending state for the current process.
        /// Once the lienKey retriev with the database operation, we need update lineitempendingstate 
        /// to the corresponding lienkey.
        /// </summary>
        /// <param name="pendingStateKey"></param>
        /// <param name="lineItemPendingStatus"></param>
        /// <returns></returns>
        private Result ProcessForLineItemPendingState(int pendingStateKey, LineItemPendingStatus lineItemPendingStatus)
        {
            Result result = Result.Success;

            // Adds one pending-state row for each entry in Account.LineItemKeys, each tagged with
            // the given status kind and key. A key of 1 or below adds nothing and returns success.
            if (pendingStateKey > 1)
            {
                for (int i = 0; i < this.Account.LineItemKeys.Count; i++)
                {
                    ILineItemPendingStates lineItemPendingState = ServerApplication.NewComponent<ILineItemPendingStates>(this.Account.AccessUser);
                    // Each component is marked with SQLSkipAuditForBatch before its Add call.
                    lineItemPendingState.BatchFlags = ComponentBatchFlags.SQLSkipAuditForBatch;
                    result += lineItemPendingState.Add(Converter.CastToLong(this.Account.LineItemKeys[i]), lineItemPendingStatus, pendingStateKey);

                    if (!result.IsSuccess)
                    {
                        // The loop stops at the first failing line item: items before it keep
                        // their pending states, items after it get none, and nothing already added
                        // is undone here.
                        break;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Resolve collections
        /// </summary>
        /// <param name="resolvedBy"></param>
        /// <param name="resolutionCode"></param>
        /// <returns></returns>
        public Result ResolveCollections(string resolutionCode, string resolvedBy)
        {
            Result result = Result.Success;

            // Acts only when a collections key is set. The resolution code is loaded, the resolved
            // time is the current clock rather than the run start, and the pending states for the
            // collections are resolved after the update.
            if (this.CollectionsKey > 1)
            {
                this.CollectionsProxy.Resolution.Code = resolutionCode;
                result += this.CollectionsProxy.Resolution.Load();
                this.CollectionsProxy.ResolvedDateTime = DateTime.Now;
                this.CollectionsProxy.ResolvedBy.EmployeeID = resolvedBy;
                // The Results of the resolution load, the update and the pending-state step are
                // all folded into result; a failed load does not stop the update from being
                // attempted.
                result += this.CollectionsProxy.Update();
                // Resolve the pendingStates associated with this Collections
                result += this.ResolvePendingStates();
            }

            return result;
        }

        public Result ResolveAddressLien(string resolutionCode, string resolvedBy)
        {
            Result result = Result.Success;
            if (this.AddressLienKey > 1)
            {
                // Same steps as ResolveCollections for the address lien, run only when
                // AddressLienKey is above 1.
                this.AddressLienProxy.Resolution.Code = resolutionCode;
                result += this.AddressLienProxy.Resolution.Load();
                this.AddressLienProxy.ResolvedDateTime = DateTime.Now;
                this.AddressLienProxy.ResolvedBy.EmployeeID = resolvedBy;
                result += this.AddressLienProxy.Update();
                result += ResolvePendingStates();

            }
            return result;
        }

        public Result ResolveParcelLien(string resolutionCode, string resolvedBy)
        {
            Result result = Result.Success;
            if (this.ParcelLienKey > 1)
            {
                // Same steps as ResolveCollections for the parcel lien, run only when
                // ParcelLienKey is above 1.
                this.ParcelLienProxy.Resolution.Code = resolutionCode;
                result += this.ParcelLienProxy.Resolution.Load();
                this.ParcelLienProxy.ResolvedDateTime = DateTime.Now;
                this.ParcelLienProxy.ResolvedBy.EmployeeID = resolvedBy;
                result += this.ParcelLienProxy.Update();
                result += ResolvePendingStates();
            }
            return result;
        }

        /// <summary>
        /// Isresolved flag will be updated here,while the process reentry or delinquency exit.
        /// </summary>
        /// <returns></returns>
        public Result UpdateCollectionsForResolve(bool isReEntryToDelinquency)
        {
            Result result = Result.Success;
            StringBuilder query = new StringBuilder();
            DBParameterCollection parameters = new DBParameterCollection();
            parameters.Add(new DBParameter("@MODBY", this.Account.AccessUser.UserName));
            parameters.Add(new DBParameter("@MODDTTM", DateTime.Now, DbType.DateTime));
            query.Append("UPDATE BILLING.COLLECTIONS SET MODBY=@MODBY,MODDTTM=@MODDTTM ");

            // On exit the row is marked resolved from ResolvedBy, ResolveDate and, when set,
            // Resolution on this object. On re-entry every resolution field is cleared and
            // ISRESOLVED goes back to N.
            if (!isReEntryToDelinquency)
            {
                query.Append(", RESOLVEDBY =@ResolvedBy, RESOLVEDDATE =@ResolveDate, ISRESOLVED = 'Y'");
                parameters.Add(new DBParameter("@ResolvedBy", this.ResolvedBy, DbType.String));
                parameters.Add(new DBParameter("@ResolveDate", this.ResolveDate, DbType.DateTime));

                // The resolution code is written only when Resolution differs from
                // NullDefault.StringDefault; otherwise the stored RESOLUTION value is left
                // unchanged.
                if (this.Resolution != NullDefault.StringDefault)
                {
                    query.Append(", RESOLUTION =@ResCode");
                    parameters.Add(new DBParameter("@ResCode", this.Resolution, DbType.String));
                }
            }
            else
            {
                query.Append(", RESOLVEDBY = NULL, RESOLVEDDATE = NULL, RESOLUTION = NULL, ISRESOLVED = 'N' ");
            }

            query.Append("  WHERE COLLECTIONSKEY = @CollectionsKey");
            // The row is chosen by the object's CollectionsKey, so the key must be set before this
            // is called.
            parameters.Add(new DBParameter("@CollectionsKey", CollectionsKey, DbType.Int32));
            result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), parameters, Account.AccessUser);
            return result;
        }

        /// <summary>
        /// Isresolved flag will be updated here,while the process reentry or delinquency exit.
        /// </summary>
        /// <returns></returns>
        public Result UpdateLiens(bool isReEntryToDelinquency)
        {
            Result result = Result.Success;
            StringBuilder query = new StringBuilder();
            DBParameterCollection parameters = new DBParameterCollection();

            parameters.Add(new DBParameter("@MODBY", this.Account.AccessUser.UserName));
            parameters.Add(new DBParameter("@MODDTTM", DateTime.Now, DbType.DateTime));

            // Updates PROPERTY.ADDRLIEN with the same exit and re-entry split as
            // UpdateCollectionsForResolve, using the RESBY, RESDTTM and RESCODE columns and no
            // resolved flag.
            query.Append(" UPDATE PROPERTY.ADDRLIEN SET MODBY=@MODBY,MODDTTM=@MODDTTM ");

            if (!isReEntryToDelinquency)
            {
                query.Append(", RESBY =@ResolvedBy, RESDTTM =@ResolveDate ");

                parameters.Add(new DBParameter("@ResolvedBy", this.ResolvedBy, DbType.String));
                parameters.Add(new DBParameter("@ResolveDate", this.ResolveDate, DbType.DateTime));

                if (this.Resolution != NullDefault.StringDefault)
                {
                    query.Append(", RESCODE =@ResCode");
                    parameters.Add(new DBParameter("@ResCode", Resolution, DbType.String));
                }
            }
            else
            {
                query.Append(", RESBY = NULL, RESDTTM = NULL, RESCODE = NULL ");
            }

            query.Append("  WHERE LIENKEY = @LiensKey");

            // The address lien row is chosen by AddressLienKey.
            parameters.Add(new DBParameter("@LiensKey", AddressLienKey, DbType.Int32));

            result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), parameters, Account.AccessUser);

            return result;
        }

        /// <summary>
        /// Isresolved flag will be updated here,while the process reentry or delinquency exit.
        /// </summary>
        /// <returns></returns>
        public Result UpdateParcelLiens(bool isReEntryToDelinquency)
        {
            Result result = Result.Success;
            StringBuilder query = new StringBuilder();
            DBParameterCollection parameters = new DBParameterCollection();

            parameters.Add(new DBParameter("@MODBY", this.Account.AccessUser.UserName));
            parameters.Add(new DBParameter("@MODDTTM", DateTime.Now, DbType.DateTime));

            // Updates PROPERTY.PARCELLIEN with the same exit and re-entry split as the address
            // lien update, keyed by ParcelLienKey.
            query.Append(" UPDATE PROPERTY.PARCELLIEN SET MODBY=@MODBY,MODDTTM=@MODDTTM ");

            if (!isReEntryToDelinquency)
            {
                query.Append(", RESBY =@ResolvedBy, RESDTTM =@ResolveDate");

                parameters.Add(new DBParameter("@ResolvedBy", this.ResolvedBy, DbType.String));
                parameters.Add(new DBParameter("@ResolveDate", this.ResolveDate, DbType.DateTime));

                if (this.Resolution != NullDefault.StringDefault)
                {
                    query.Append(", RESCODE =@ResCode ");
                    parameters.Add(new DBParameter("@ResCode", this.Resolution, DbType.String));
                }
            }
            else
            {
                query.Append(", RESBY = NULL, RESDTTM = NULL, RESCODE = NULL ");
            }

            query.Append("  WHERE LIENKEY = @ParcelLienKey");
            parameters.Add(new DBParameter("@ParcelLienKey", this.ParcelLienKey, DbType.Int32));

            result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), parameters, this.Account.AccessUser);

            return result;
        }

        /// <summary>
        /// While resolving delinquency, we are not clearing the pending states.
        /// These pending states has to be resolved 
        /// </summary>
        /// <returns></returns>
        private Result ResolvePendingStates()
        {
            Result result = Result.Success;

            ILineItemPendingStates lineitemPendingState = ServerApplication.NewComponent<ILineItemPendingStates>(this.Account.AccessUser);
            // Only one kind is resolved, checked in the order collections, address lien, parcel
            // lien; for example, with CollectionsKey 40 and ParcelLienKey 9 both set, only the
            // collections pending states are resolved.
            if (this.CollectionsKey > 1)
            {
                result += lineitemPendingState.ManageToResolveCollectionsPendingStates(this.CollectionsKey);
            }
            else if (this.AddressLienKey > 1)
            {
                result += lineitemPendingState.ManageToResolveAddressLiensPendingStates(this.AddressLienKey);
            }
            else if (this.ParcelLienKey > 1)
            {
                result += lineitemPendingState.ManageToResolveParcelLiensPendingStates(this.ParcelLienKey);
            }
            return result;
        }
        #endregion
        #endregion
        /// <summary>
        /// This class holds the delinquency balance info. regarding the given account delinquency.
        /// </summary>
        public class AccountDelinquencyBalance
        {
            #region Fields

            /// <summary>
            /// This represents the account delinquency.
            /// </summary>
            private readonly AccountDelinquency _accountDelinquency;

            /// <summary>
            /// This represents the delinquency balance for the entry balance.
            /// </summary>
            private decimal? _entryBalance;
            #endregion
            #region Contructor

            #region Properties
            /// <summary>
            /// Gets or sets the delinquent balance of this AccountDelinquency.
            /// It is set/get by Delinquency Run Engine.
            /// </summary>
            public decimal DelinquentBalance
            {
                // A plain stored value with no lookup; the proxy constructor fills it from
                // GetDelinquentBalance, and the lien inserts use it as the lien amount.
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the Delinquency entry amount.This is added to the 
            /// DelinquentBalance to determine if this account qualifies for
            /// newly moving to any parent milestone.
            /// </summary>
            public decimal EntryAmount
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the value of the Delinquency entry balance for this
            /// By default this is set to NullDefault.DecimalDefault, and will be re-assigned
            /// when we get an EntryBalance.
            /// </summary>
            /// <returns>The value of the Delinquency entry balance for this</returns>
            public decimal EntryBalance
            {
                get
                {
                    // The nullable field makes the value lazy: the first read runs the lookup,
                    // while setting any value first, including NullDefault.DecimalDefault, skips
                    // that lookup entirely.
                    if (!_entryBalance.HasValue)
                    {
                        SetAccountEntryBalanceInformation();
                    }

                    return _entryBalance.Value;
                }
                set
                {
                    _entryBalance = value;
                }
            }
            #endregion
            /// <summary>
            /// Contructor, initializes the important field.
            /// </summary>
            /// <param name="accountDelinquency"></param>
            public AccountDelinquencyBalance(AccountDelinquency accountDelinquency)
            {
                // Keeps the owning record so the lookups can read its account, keys and entry date
                // when they run.
                _accountDelinquency = accountDelinquency;
            }
            #endregion
            #region Methods

            /// <summary>
            /// This gets the comparison balance.
            /// </summary>
            /// <returns>Returns decimal</returns>
            public decimal GetComparisonBalance()
            {
                // Picks which balance the run compares. With no delinquency configuration, or
                // while the delinquency key or bill type key is still 1, it is the entry balance.
                // For a saved record with a bill type it is the entry balance when the
                // configuration says EntryBalance, otherwise the delinquent balance. Example: key
                // 25 with bill type 3 and another balance type configured returns
                // DelinquentBalance.
                BillingConfig config = (BillingConfig)ServerApplication.ConfigContext.GetConfig("Billing");

                if (config.Delinquency == null)
                {
                    return EntryBalance;
                }

                if (_accountDelinquency.AccountDelinquencyKey > 1 && _accountDelinquency.BillTypeKey > 1)
                {
                    // This will be entry balance for delinquency Entry.
                    if (config.Delinquency.BalanceType == BillingConfig.DelinquencyBalanceType.EntryBalance)
                    {
                        return EntryBalance;
                    }

                    return DelinquentBalance;
                }

                return EntryBalance;
            }

            /// <summary>
            /// This gets the entry balance for this account. This will be initialized once.
            /// </summary>
            private void SetAccountEntryBalanceInformation()
            {
                Result result = SetDelinquentEntryBalanceAmount();

                // The Result is asserted, so a lookup failure reaches whichever code first reads
                // EntryBalance.
                result.Assert();
            }

            /// <summary>
            /// This gets the delinquency entry balance for the given delinquenyc bill type.
            /// </summary>
            /// <returns>Result</returns>
            private Result SetDelinquentEntryBalanceAmount()
            {
                Result result = Result.Success;

                // The field is set to NullDefault.DecimalDefault before the lookup, so after a
                // failure HasValue is already true and later reads return that default without
                // trying again.
                _entryBalance = Welririx.Core.Business.NullDefault.DecimalDefault;

                try
                {
                    decimal balance;
                    int accountKey = _accountDelinquency.Account.AccountKey;
                    IAccount account = _accountDelinquency.Account.AccountProxy;

                    // The balance source follows IsCollections and then IsLiens. Collections use
                    // the collections balance for the collections key, and liens add the address
                    // and parcel lien balances. Everything else uses the account's delinquent
                    // balance for the bill type as of EntryDateTime.
                    if (_accountDelinquency.IsCollections)
                    {
                        result = account.GetAccountCollectionsBalance(accountKey, _accountDelinquency.CollectionsKey, out balance);
                    }
                    else if (_accountDelinquency.IsLiens)
                    {
                        decimal adddressLienbalance = NullDefault.DecimalDefault;
                        decimal parcelLienBalance = NullDefault.DecimalDefault;

                        // Each lien lookup runs only when its key is above 1, and the two balances
                        // are then added together.
                        if (_accountDelinquency.AddressLienKey > 1)
                        {
                            result = account.GetAccountAddressLienBalance(accountKey, _accountDelinquency.AddressLienKey, ref adddressLienbalance);
                        }

                        if (_accountDelinquency.ParcelLienKey > 1)
                        {
                            result = account.GetAccountParcelLienBalance(accountKey, _accountDelinquency.ParcelLienKey, ref parcelLienBalance);
                        }

                        balance = adddressLienbalance + parcelLienBalance;
                    }
                    else
                    {
                        AccountBalance accountBalance = new AccountBalance(this._accountDelinquency.Account.AccessUser, this._accountDelinquency.EntryDateTime);
                        balance = accountBalance.GetDelinquentBalance(accountKey, _accountDelinquency.BillTypeKey);
                    }

                    // The computed balance replaces the default only when the result reports
                    // success.
                    if (result.IsSuccess)
                    {
                        _entryBalance = balance;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception becomes an error Result carrying the exception, and
                    // SetAccountEntryBalanceInformation then asserts it.
                    result += new Result(this, 2519999L, ResultSeverity.Error, "Error occurred in SetDelinquentEntryBalanceAmount().", ex);
                }

                return result;
            }
            #endregion
        }
    }
}
