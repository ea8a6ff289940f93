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

        public string RenderCurrentDateFunction()
        {
            return "SYSDATE";
        }
    }
}
