// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>Account transactions (alias ACCTTRAN) loaded by where-operatives, free-form ones included.</summary>
    public class AccountTransactionCollection : Component, IAccountTransactionCollection
    {
        private readonly List<IAccountTransaction> _transactions = new List<IAccountTransaction>();

        public AccountTransactionCollection(IAccessUser user) : base(user)
        {
        }

        public Result Load(DBOperativeCollection criteria)
        {
            _transactions.Clear();
            var conditions = new List<string> { "1=1" };
            var parameters = new List<DBParameter>();
            foreach (var operative in criteria ?? new DBOperativeCollection())
            {
                var freeForm = operative as IDOpFreeForm;
                if (freeForm != null)
                {
                    conditions.Add(freeForm.WhereText);
                    parameters.AddRange(freeForm.Parameters.Where(p => !parameters.Any(q => q.Name == p.Name)));
                }
                else if (operative.IsCondition)
                    conditions.Add(operative.RenderCondition());
            }
            try
            {
                foreach (DataRow row in Query("SELECT ACCTTRAN.* FROM BILLING.ACCTTRAN ACCTTRAN WHERE " + string.Join(" AND ", conditions), parameters.ToArray()).Rows)
                {
                    var transaction = new AccountTransaction(UserInfo);
                    transaction.Fill(row);
                    _transactions.Add(transaction);
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Account transactions not loaded", e);
            }
        }

        public IEnumerator<IAccountTransaction> GetEnumerator()
        {
            return _transactions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
