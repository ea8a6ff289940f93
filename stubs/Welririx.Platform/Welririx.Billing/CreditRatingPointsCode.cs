// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>A credit-rating points code (BILLING.CREDITRATINGPOINTS) and its points.</summary>
    public class CreditRatingPointsCode
    {
        private readonly IAccessUser _user;

        public CreditRatingPointsCode(IAccessUser user)
        {
            _user = user;
        }

        public string Code { get; set; }
        public int Points { get; set; }
        public bool IsLoaded { get; private set; }

        public Result Load()
        {
            var table = _user.GetProvider().Query("SELECT POINTS FROM BILLING.CREDITRATINGPOINTS WHERE CODE = @Code", new[] { new DBParameter("Code", Code) });
            if (table.Rows.Count == 0)
                return new Result(this, 1, ResultSeverity.Error, "No credit-rating points code " + Code);
            Points = Converter.CastToInt(table.Rows[0]["POINTS"]);
            IsLoaded = true;
            return Result.Success;
        }
    }
}
