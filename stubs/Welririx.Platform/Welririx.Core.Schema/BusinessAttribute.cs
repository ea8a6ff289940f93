// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Schema
{
    /// <summary>One attribute of a business schema and the column that stores it.</summary>
    public class BusinessAttribute
    {
        internal BusinessAttribute(string name, string columnName)
        {
            Name = name;
            ColumnName = columnName;
        }

        public string Name { get; private set; }
        internal string ColumnName { get; private set; }
    }
}
