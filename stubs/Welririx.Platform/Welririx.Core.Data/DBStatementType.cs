// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>What the text of a statement is.</summary>
    public enum DBStatementType
    {
        SqlType,
        StoredProcedureType
    }
}
