// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Schema
{
    /// <summary>One attribute of a business schema and the column that stores it.</summary>
    public class BusinessAttribute
    {
        internal BusinessAttribute(string columnName)
        {
            ColumnName = columnName;
        }

        internal string ColumnName { get; private set; }
    }
}
