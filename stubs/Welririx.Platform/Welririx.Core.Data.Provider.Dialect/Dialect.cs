// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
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

        public string RenderNullFunction()
        {
            return "NVL";
        }

        public string RenderNullExpression(string expression, object defaultValue)
        {
            return "NVL(" + expression + ", " + System.Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture) + ")";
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
