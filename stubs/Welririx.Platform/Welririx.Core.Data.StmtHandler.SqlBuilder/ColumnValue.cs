// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>A column of a row with its value, or a literal SQL expression.</summary>
    public class ColumnValue
    {
        public ColumnValue(string column)
        {
            Column = column;
            ParameterName = column;
        }

        public string Column { get; private set; }
        public object Value { get; set; }
        public string ParameterName { get; set; }
        public string Literal { get; set; }
    }
}
