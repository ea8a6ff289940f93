// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A bill type (BILLING.BILLTYPE) and its penalty rules; a limit left NULL is no limit (0).</summary>
    public class BillType : Component, IBillType
    {
        public BillType(IAccessUser user) : base(user)
        {
        }

        public int BillTypeKey { get; set; }
        string IBillType.BillType { get { return Description; } }
        public string Description { get; private set; }
        public decimal MinChargeAmount { get; private set; }
        public decimal BillMinimum { get; private set; }
        public decimal BillMaximum { get; private set; }
        public bool IsPenalizeEntireBill { get; private set; }
        public bool IsPenalizeAll { get; private set; }
        public bool IsPenaltyAged { get; private set; }
        public bool IsPenaltyPenalized { get; private set; }
        public IBatchProcessExceptionCollection UserExceptionList { get; set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.BILLTYPE WHERE BILLTYPEKEY = @Key", P("Key", BillTypeKey));
            if (row == null)
                return Result.NoDataFound;
            Description = Converter.CastToString(row["DESCRIPTION"]);
            MinChargeAmount = Converter.ConvertToDecimal(row["MINCHARGEAMOUNT"]);
            BillMinimum = Converter.ConvertToDecimal(row["BILLMINIMUM"]);
            BillMaximum = Converter.ConvertToDecimal(row["BILLMAXIMUM"]);
            IsPenalizeEntireBill = Converter.StringToBoolean(row["PENALIZEENTIREBILL"]);
            IsPenalizeAll = Converter.StringToBoolean(row["PENALIZEALL"]);
            IsPenaltyAged = Converter.StringToBoolean(row["PENALTYAGED"]);
            IsPenaltyPenalized = Converter.StringToBoolean(row["PENALTYPENALIZED"]);
            return Result.Success;
        }

        /// <summary>The bill type of the key; a missing one throws a ResultException.</summary>
        public static BillType Load(IAccessUser user, int billTypeKey)
        {
            var billType = new BillType(user) { BillTypeKey = billTypeKey };
            if (!billType.LoadByKey().IsSuccess || billType.Description == null)
                throw new ResultException(new Result(typeof(BillType), 1, ResultSeverity.Error, "Bill type " + billTypeKey + " does not exist"));
            return billType;
        }
    }
}
