// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>One row of a builder: the object it belongs to, its values and its WHERE columns.</summary>
    public class SqlBuilderRow
    {
        public SqlBuilderRow(object associatedObject)
        {
            AssociatedObject = associatedObject;
            Values = new List<ColumnValue>();
            Where = new List<ColumnValue>();
        }

        public object AssociatedObject { get; private set; }
        public List<ColumnValue> Values { get; private set; }
        public List<ColumnValue> Where { get; private set; }
    }
}
