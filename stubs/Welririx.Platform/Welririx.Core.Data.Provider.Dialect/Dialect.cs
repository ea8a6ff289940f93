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

        /// <summary>UPPER(expression) = value.</summary>
        public string RenderUpperExpression(string expression, string value)
        {
            return RenderUpperExpression(expression, ComparisonOperator.Equal, value);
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

        /// <summary>The expression, or the fallback where it is NULL.</summary>
        public string RenderNullExpression(string expression, string fallback)
        {
            return "NVL(" + expression + ", " + fallback + ")";
        }

        public string RenderCurrentDateFunction()
        {
            return "SYSDATE";
        }
    }
}
