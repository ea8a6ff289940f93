// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Welririx.Core.Data
{
    /// <summary>
    /// A column named by its common ID ("Entity.Attribute" in a schema), as a selected column or,
    /// with an operator and a value, as a condition. "Billing", "Account.AccountKey" is column
    /// ACCOUNTKEY of table BILLING.ACCOUNT under the alias account.
    /// </summary>
    public class IDOperativeByCommonID
    {
        public IDOperativeByCommonID(string schema, string commonId)
        {
            Schema = schema;
            CommonId = commonId;
        }

        /// <summary>An order-by operative.</summary>
        public IDOperativeByCommonID(string schema, string commonId, OrderByDirection direction)
            : this(schema, commonId)
        {
            Direction = direction;
        }

        public IDOperativeByCommonID(string schema, string commonId, ComparisonOperator comparison, object value)
            : this(schema, commonId)
        {
            Comparison = comparison;
            Value = value;
            IsCondition = true;
        }

        public string Schema { get; private set; }
        public string CommonId { get; private set; }
        public ComparisonOperator Comparison { get; private set; }
        public object Value { get; private set; }
        public bool IsCondition { get; private set; }
        public OrderByDirection Direction { get; private set; }

        public string Entity { get { return CommonId.Split('.')[0]; } }
        public string Alias { get { return Entity.ToLowerInvariant(); } }
        public string Table { get { return Schema.ToUpperInvariant() + "." + Entity.ToUpperInvariant(); } }
        public string Column { get { return Alias + "." + CommonId.Split('.')[1].ToLowerInvariant(); } }

        public string RenderCondition()
        {
            var list = Value as IEnumerable;
            if (list != null && !(Value is string))
            {
                var items = list.Cast<object>().Select(Literal).ToList();
                string inList = items.Count == 0 ? "NULL" : string.Join(",", items);
                return Column + (Comparison == ComparisonOperator.NotEquals ? " NOT IN (" : " IN (") + inList + ")";
            }
            if (Value == null || Value == DBNull.Value)
                return Column + (Comparison == ComparisonOperator.NotEquals ? " IS NOT NULL" : " IS NULL");
            return Column + " " + Operator() + " " + Literal(Value);
        }

        private string Operator()
        {
            switch (Comparison)
            {
                case ComparisonOperator.NotEquals: return "<>";
                case ComparisonOperator.GreaterThan: return ">";
                case ComparisonOperator.GreaterThanEqual: return ">=";
                case ComparisonOperator.LessThan: return "<";
                case ComparisonOperator.LessThanEqual: return "<=";
                default: return "=";
            }
        }

        private static string Literal(object value)
        {
            if (value is string s) return "'" + s.Replace("'", "''") + "'";
            if (value is DateTime d) return "TIMESTAMP '" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            if (value is bool b) return b ? "'Y'" : "'N'";
            if (value is Enum) return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
