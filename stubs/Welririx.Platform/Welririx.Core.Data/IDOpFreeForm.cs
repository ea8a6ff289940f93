// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>A where-condition written as SQL text, with its parameters.</summary>
    public class IDOpFreeForm : IDOperativeByCommonID
    {
        public IDOpFreeForm(string whereText, DBParameter[] parameters)
            : base(string.Empty, string.Empty)
        {
            WhereText = whereText;
            Parameters = parameters ?? new DBParameter[0];
        }

        public string WhereText { get; private set; }
        public DBParameter[] Parameters { get; private set; }
    }
}
