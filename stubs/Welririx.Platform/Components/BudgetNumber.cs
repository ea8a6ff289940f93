// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources;

namespace Welririx.Platform.Components
{
    public class BudgetNumber : Component, IBudgetNumber
    {
        public BudgetNumber(IAccessUser user) : base(user)
        {
        }

        public int BudgetNumberKey { get; private set; }
        public string Code { get; set; }

        public Result LoadByID()
        {
            var row = QueryRow("SELECT BUDGETNUMBERKEY FROM RESOURCES.BUDGETNUMBER WHERE CODE = @Code", P("Code", Code));
            if (row == null)
                return Result.NoDataFound;
            BudgetNumberKey = Converter.CastToInt(row["BUDGETNUMBERKEY"]);
            return Result.Success;
        }
    }
}
