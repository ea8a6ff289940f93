// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data
{
    /// <summary>Selected columns or where-conditions for CStmtHandler.GenerateSQL.</summary>
    public class DBOperativeCollection : List<IDOperativeByCommonID>
    {
    }
}
