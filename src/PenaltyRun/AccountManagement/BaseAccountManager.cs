using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Core.Security;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.AccountManagement
{
    /// <summary>
    /// Abstract Class for defining methods used by all Account Managers. This enforces a common pagination strategy for
    /// all subclasses. All subclasses are responsible for implementing their overridden fetch queries with parameters
    /// found in the Context.Parameters collection.
    /// </summary>
    public abstract class BaseAccountManager : IAccountManager
    {
        /// <summary>
        /// Static, so one lock is shared by every manager instance, including instances of
        /// different subclasses.
        /// </summary>
        private static readonly object _sync = new object();
        private readonly DBParameterCollection _params = new DBParameterCollection();
        private volatile int _batchSize;
        private ListPager<int> _accountKeys;

        #region Abstract Interface Methods

        /// <summary>
        /// Populates the PenaltyContext object with data obtained from the Account Manager
        /// </summary>
        /// <param name="context">Source Context to Populate</param>
        /// <param name="accountKeys">Enumerable collection of the AccountKeys page to retrieve</param>
        /// <returns>Result Success/Failure</returns>
        protected abstract Result SetContextData(PenaltyContext context, IEnumerable<int> accountKeys);
        /// <summary>
        /// Loads the list pager of Account Keys
        /// </summary>
        /// <returns>ListPager object of AccountKeys</returns>
        protected abstract ListPager<int> LoadListPager();

        #endregion

        #region Protected Properties

        /// <summary>
        /// Gets the database connection dialect
        /// </summary>
        protected Dialect Dialect
        {
            // Resolved from the current user's provider, while RunQuery uses the provider of the
            // penalty's UserInfo.
            get { return UserSecurityService.CurrentUser.GetProvider().Dialect; }
        }
        /// <summary>
        /// Gets the Penalty Context for this Account Manager instance
        /// </summary>
        protected PenaltyContext Context { get; private set; }
        /// <summary>
        /// Gets or sets the number of accounts per page, defined in Commit Number
        /// </summary>
        protected Int32 TaskBatchSize
        {
            get { return _batchSize; }
            set { _batchSize = value; }
        }

        /// <summary>
        /// Gets the Database Command Parameters to use when rendering the queries
        /// </summary>
        protected DBParameterCollection Parameters
        {
            get { return _params; }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns if the Account Keys ListPager has been loaded lazily
        /// </summary>
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Returns if there are more accounts to penalize
        /// </summary>
        public bool HasMoreAccounts
        {
            get
            {
                LoadData();
                // An empty key list means there are no accounts. Before the first page has been
                // taken, any keys count as more. After that, the pager decides.
                return (_accountKeys.Count <= 0) ? false :
                    _accountKeys.HasPaged.Value ? _accountKeys.HasMoreRecords.Value :
                    true;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseAccountManager"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        protected BaseAccountManager(PenaltyContext context)
        {
            Context = context;
            // Starts as CommitNumber. LoadData then caps the page size at MaxBatchUpdateLimit.
            _batchSize = Context.ClonedPenalty.CommitNumber;
        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// Executes the query using provided parameters
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>DataTable result set</returns>
        protected DataTable RunQuery(string query)
        {
            DataSet ds;
            // Assert means a failed query does not return a table. Only the first table of the
            // result set is used.
            DataServices.ExecSQL(Context.ClonedPenalty.UserInfo.GetProvider(), query, Parameters, out ds).Assert();
            return ds.Tables[0];
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Loads an estimate of how many accounts will be penalized.
        /// </summary>
        /// <returns>number of accounts that met the criteria for penalty</returns>
        public Int32 GetTotalAccountsConsidered()
        {
            LoadData();
            ProcessLog.Publish("AccountManager:GetTotalAccountsConsidered",
                string.Format("Retrieved estimated {0} qualifying accounts", _accountKeys.Count.ToString()));

            // The count passed in the log message and the returned GetTotalCount are read
            // separately, so they may differ.
            return _accountKeys.GetTotalCount();
        }


        /// <summary>
        /// Gets the next batch used to fetch all of the account data necessary to assess penalties.
        /// </summary>
        /// <returns>collection of AccountKeys from the next page</returns>
        public IEnumerable<Int32> GetNextBatch(PenaltyContext context)
        {
            IEnumerable<Int32> accountKeys;

            lock (_sync)
            {
                // Replaces the stored context, so later query building reads from the context of
                // this call.
                Context = context;

                //auto advance to next batch
                _accountKeys.PageNext();

                //get page of account keys
                accountKeys = _accountKeys.List.Cast<Int32>();
                //reset parameters
                Parameters.Clear();
                //set penalty context required data
                SetContextData(context, accountKeys).Assert();
            }
            return accountKeys;
        }



        #endregion

        #region Protected Methods

        /// <summary>
        /// performs loading of account manager for lazy initialization
        /// </summary>
        protected virtual void LoadData()
        {
            Int32 maxBatchUpdateLimit = ServerApplication.SysConfig.MaxBatchUpdateLimit;
            // Double-checked so the key query runs only once. The lock is static and shared across
            // instances.
            if (!IsLoaded)
            {
                lock (_sync)
                {
                    if (!IsLoaded)
                    {
                        // Clears leftovers so the parameters of the key query come only from
                        // LoadListPager.
                        Parameters.Clear();
                        _accountKeys = LoadListPager();
                        // The page size is the smaller of the system limit and CommitNumber. For
                        // example, a limit of 500 and a CommitNumber of 1000 give 500.
                        _accountKeys.MaxRecords = maxBatchUpdateLimit < _batchSize ? maxBatchUpdateLimit : _batchSize;
                        IsLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a parameter to the Database Parameters collection
        /// </summary>
        /// <param name="value">New Parameter to Append to Parameters Collection</param>
        protected void AddParameter(DBParameter value)
        {
            // The first value added under a name wins, and later values with the same name are
            // dropped silently.
            if (!Contains(value.ParameterName))
            {
                _params.Add(value);
            }
        }
        /// <summary>
        /// Adds the parameters to  the database parameter collection. Duplicated parameters names are not added.
        /// </summary>
        /// <param name="parameterCollection">The parameter collection.</param>
        protected void CopyParamsIntoCollection(DBParameterCollection parameterCollection)
        {
            foreach (DBParameter param in parameterCollection)
            {
                AddParameter(param);
            }
        }
        /// <summary>
        /// Determines whether the database parameter collection already contains the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>
        /// 	<c>true</c> if the specified name contains a parameter with duplicate name; otherwise, <c>false</c>.
        /// </returns>
        private bool Contains(String name)
        {
            bool result = false;
            foreach (DBParameter param in _params)
            {
                // Names are compared with exact, case-sensitive matching.
                if (param.ParameterName.Equals(name))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }


        #endregion
    }
}
