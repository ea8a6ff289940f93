// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data
{
    /// <summary>A list of SQL parameters.</summary>
    public class DBParameterCollection : List<DBParameter>
    {
        /// <summary>The parameter of that name, or null.</summary>
        public DBParameter Contains(string name)
        {
            string wanted = name.TrimStart('@', ':');
            return Find(p => string.Equals(p.Name.TrimStart('@', ':'), wanted, System.StringComparison.OrdinalIgnoreCase));
        }

        public DBParameterCollection()
        {
        }

        public DBParameterCollection(IEnumerable<DBParameter> parameters)
            : base(parameters)
        {
        }
    }
}
