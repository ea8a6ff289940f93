// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Data;

namespace Welririx.Core.Data.Provider.Dialect
{
    /// <summary>Renders the vendor-specific pieces of SQL; the database runs in Oracle mode.</summary>
    public class Dialect
    {
        public string RenderUpperFunction(string expression)
        {
            return "UPPER(" + expression + ")";
        }

        public string RenderUpperExpression(string expression)
        {
            return RenderUpperFunction(expression);
        }

        /// <summary>The dialect of the default provider.</summary>
        public static Dialect Current { get; } = new Dialect();

        /// <summary>A case-insensitive comparison: UPPER(expression) = UPPER(value).</summary>
        public string RenderUpperExpression(string expression, string value)
        {
            return RenderUpperFunction(expression) + " = " + RenderUpperFunction(value);

        }

        /// <summary>UPPER(expression) compared with value (a literal or a parameter).</summary>
        public string RenderUpperExpression(string expression, ComparisonOperator comparison, string value)
        {
            return RenderUpperFunction(expression) + (comparison == ComparisonOperator.NotEquals ? " <> " : " = ") + value;
        }

        /// <summary>UPPER(expression) IN (values) or NOT IN (values).</summary>
        public string RenderUpperExpression(string expression, ArrayComparisonOperator comparison, string[] values)
        {
            return RenderUpperFunction(expression) + (comparison == ArrayComparisonOperator.NotIn ? " NOT IN (" : " IN (") + string.Join(", ", values) + ")";
        }

        public string RenderNullFunction()
        {
            return "NVL";
        }

        public string RenderNullExpression(string expression, object replacement)
        {
            return RenderNullFunction() + "(" + expression + ", " + System.Convert.ToString(replacement, System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>The condition "NVL(column, nullValue) op value": a null date counts as nullValue.</summary>
        public string RenderNullDateExpression(string column, string nullValue, Welririx.Core.Data.ComparisonOperator comparison, string value)
        {
            string op;
            switch (comparison)
            {
                case Welririx.Core.Data.ComparisonOperator.NotEquals: op = "<>"; break;
                case Welririx.Core.Data.ComparisonOperator.GreaterThan: op = ">"; break;
                case Welririx.Core.Data.ComparisonOperator.GreaterThanEqual: op = ">="; break;
                case Welririx.Core.Data.ComparisonOperator.LessThan: op = "<"; break;
                case Welririx.Core.Data.ComparisonOperator.LessThanEqual: op = "<="; break;
                default: op = "="; break;
            }
            return "NVL(" + column + ", " + nullValue + ") " + op + " " + value;

        }

        /// <summary>The key that the last insert into the table took from its sequence.</summary>
        public string RenderIdentityCurrentValueExpression(string schema, string table)
        {
            return schema + ".ZEQ_" + table + ".CURRVAL";
        }

        public string RenderCurrentDateFunction()
        {
            return "SYSDATE";
        }
    }
}
