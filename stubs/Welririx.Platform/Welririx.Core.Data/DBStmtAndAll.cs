// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.Data
{
    /// <summary>A statement with its parameters.</summary>
    public class DBStmtAndAll
    {
        public DBStmtAndAll(string statement)
        {
            Statement = statement;
            Parameters = new DBParameterCollection();
            StatementType = DBStatementType.Text;
        }

        public string Statement { get; set; }
        public DBStatementType StatementType { get; set; }
        public DBParameterCollection Parameters { get; private set; }
    }
}
