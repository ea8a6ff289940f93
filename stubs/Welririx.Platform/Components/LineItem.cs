// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A bill line item (BILLING.LINEITEM); it is paid when its transactions add up to 0 or less.</summary>
    public class LineItem : Component, ILineItem
    {
        public LineItem(IAccessUser user) : base(user)
        {
        }

        public long LineItemKey { get; set; }
        public bool IsPaid { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.LINEITEM WHERE LINEITEMKEY = @Key", P("Key", LineItemKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Line item " + LineItemKey + " does not exist");
            IsPaid = Converter.StringToBoolean(row["PAIDSTAT"]);
            return Result.Success;
        }

        public Result SetPaidStatusFlagAndValidateDebts(bool isPaid)
        {
            return SetPaid(isPaid);
        }

        public Result ValidatePaidStatusFlag()
        {
            try
            {
                decimal balance = Converter.ConvertToDecimal(Scalar("SELECT SUM(TRANAMT) FROM BILLING.ACCTTRAN WHERE LINEITEMKEY = @Key", P("Key", LineItemKey)));
                return SetPaid(balance <= 0);
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Paid status of line item " + LineItemKey + " not validated", e);
            }
        }

        private Result SetPaid(bool isPaid)
        {
            try
            {
                Execute("UPDATE BILLING.LINEITEM SET PAIDSTAT = @Paid WHERE LINEITEMKEY = @Key", P("Paid", isPaid ? "Y" : "N"), P("Key", LineItemKey));
                IsPaid = isPaid;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 3, ResultSeverity.Error, "Paid status of line item " + LineItemKey + " not set", e);
            }
        }
    }
}
