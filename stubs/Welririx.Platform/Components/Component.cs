// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// Base of the stand-in's business components: each loads, inserts and updates its own rows
    /// with plain SQL on its user's provider.
    /// </summary>
    public abstract class Component : IComponent
    {
        protected Component()
        {
        }

        protected Component(IAccessUser user)
        {
            UserInfo = user;
        }

        public IAccessUser UserInfo { get; set; }

        public ComponentBatchFlags BatchFlags { get; set; }

        protected CDBProvider Provider { get { return UserInfo.GetProvider(); } }

        protected static DBParameter P(string name, object value)
        {
            return new DBParameter(name, value);
        }

        protected DataTable Query(string sql, params DBParameter[] parameters)
        {
            return Provider.Query(sql, parameters);
        }

        /// <summary>The first row, or null.</summary>
        protected internal DataRow QueryRow(string sql, params DBParameter[] parameters)
        {
            var table = Query(sql, parameters);
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        protected int Execute(string sql, params DBParameter[] parameters)
        {
            return Provider.Execute(sql, parameters);
        }

        protected internal object Scalar(string sql, params DBParameter[] parameters)
        {
            return Provider.Scalar(sql, parameters);
        }
    }
}
