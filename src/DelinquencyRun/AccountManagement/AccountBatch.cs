/*
 * Holds one batch of account keys together with the query and parameters that load it. Subclasses
 * build Account objects in GetAccounts and can call RunQuery, which runs the stored query with the
 * stored parameters through the user's provider and returns the first result table.
 */
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    /// <summary>
    /// All three members are fixed by the constructor and are read-only to outside code.
    /// </summary>
    public abstract class AccountBatch : IAccountBatch
    {
        public DBParameterCollection Parameters { get; private set; }

        public string InitializationQuery { get; private set; }

        public List<int> AccountKeys { get; private set; }

        protected AccountBatch(List<int> accountKeys, 
            string initializationQuery,
            DBParameterCollection parameters)
        {
            Parameters = parameters;
            InitializationQuery = initializationQuery;
            AccountKeys = accountKeys;
        }

        public abstract List<Account> GetAccounts(DelinquencyContext context);

        protected DataTable RunQuery(IAccessUser AccessUser)
        {
            DataSet resultSet = null;
            DataServices.ExecSQL(AccessUser.GetProvider(), InitializationQuery, Parameters, out resultSet).Assert();
            return resultSet.Tables[0];
        }
    }
}
