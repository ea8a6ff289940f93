// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>Whether a statement is SQL text or the name of a stored procedure.</summary>
    public enum DBStatementType
    {
        Text = 0,
        SqlType = 0,
        StoredProcedure = 1,
        StoredProcedureType = 1
    }
}
