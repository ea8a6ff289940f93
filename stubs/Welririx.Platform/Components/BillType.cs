// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A bill type (BILLING.BILLTYPE) and its penalty rules; a limit left NULL is no limit (0).</summary>
    public class BillType : IBillType
    {
        public BillType(int billTypeKey)
        {
            BillTypeKey = billTypeKey;
        }

        public int BillTypeKey { get; private set; }
        public decimal MinChargeAmount { get; private set; }
        public decimal BillMinimum { get; private set; }
        public decimal BillMaximum { get; private set; }
        public bool IsPenalizeEntireBill { get; private set; }
        public bool IsPenalizeAll { get; private set; }
        public bool IsPenaltyAged { get; private set; }
        public bool IsPenaltyPenalized { get; private set; }
        public IBatchProcessExceptionCollection UserExceptionList { get; set; }

        /// <summary>The bill type of the key; a missing one throws a ResultException.</summary>
        public static BillType Load(IAccessUser user, int billTypeKey)
        {
            var table = user.GetProvider().Query("SELECT * FROM BILLING.BILLTYPE WHERE BILLTYPEKEY = @Key", new[] { new DBParameter("Key", billTypeKey) });
            if (table.Rows.Count == 0)
                throw new ResultException(new Result(typeof(BillType), 1, ResultSeverity.Error, "Bill type " + billTypeKey + " does not exist"));
            var row = table.Rows[0];
            return new BillType(billTypeKey)
            {
                MinChargeAmount = Converter.ConvertToDecimal(row["MINCHARGEAMOUNT"]),
                BillMinimum = Converter.ConvertToDecimal(row["BILLMINIMUM"]),
                BillMaximum = Converter.ConvertToDecimal(row["BILLMAXIMUM"]),
                IsPenalizeEntireBill = Converter.StringToBoolean(row["PENALIZEENTIREBILL"]),
                IsPenalizeAll = Converter.StringToBoolean(row["PENALIZEALL"]),
                IsPenaltyAged = Converter.StringToBoolean(row["PENALTYAGED"]),
                IsPenaltyPenalized = Converter.StringToBoolean(row["PENALTYPENALIZED"])
            };
        }
    }
}
