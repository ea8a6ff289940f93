// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data
{
    /// <summary>A list of SQL parameters.</summary>
    public class DBParameterCollection : List<DBParameter>
    {
        public DBParameterCollection()
        {
        }

        public DBParameterCollection(IEnumerable<DBParameter> parameters)
            : base(parameters)
        {
        }
    }
}
