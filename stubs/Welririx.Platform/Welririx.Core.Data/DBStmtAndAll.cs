// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>A statement with its parameters: SQL text, or the name of a stored procedure.</summary>
    public class DBStmtAndAll
    {
        public DBStmtAndAll(string statement)
        {
            Statement = statement;
            Parameters = new DBParameterCollection();
            StatementType = DBStatementType.Text;
        }

        public string Statement { get; set; }
        public string StatementText { get { return Statement; } }
        public DBStatementType StatementType { get; set; }
        public DBParameterCollection Parameters { get; private set; }
    }
}
