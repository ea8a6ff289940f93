// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// An account adjustment (BILLING.ADJUSTMENT). STATUS is the approval status's character;
    /// LINEITEMSETUPKEY its adjustment type. Add writes a new adjustment, or posts one already
    /// entered (a key above 1).
    /// </summary>
    public class Adjustment : Component, IAdjustment
    {
        public Adjustment(IAccessUser user) : base(user)
        {
            AdjustmentKey = 1;
            AdjustmentTypeSetup = new AdjustmentTypeSetup(user, 1);
        }

        public int AdjustmentKey { get; private set; }
        public int AccountKey { get; private set; }
        public decimal Amount { get; set; }
        public ApprovalStatus Status { get; set; }
        public bool IsFullyPaid { get; set; }
        public IAdjustmentTypeSetup AdjustmentTypeSetup { get; private set; }

        public Result LoadByKey(int adjustmentKey)
        {
            var row = QueryRow("SELECT * FROM BILLING.ADJUSTMENT WHERE ADJUSTMENTKEY = @Key", P("Key", adjustmentKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Adjustment " + adjustmentKey + " does not exist");
            AdjustmentKey = adjustmentKey;
            AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]);
            Amount = Converter.ConvertToDecimal(row["AMOUNT"]);
            string status = Converter.CastToString(row["STATUS"]);
            Status = (ApprovalStatus)(status.Length > 0 ? status[0] : 'P');
            IsFullyPaid = Converter.StringToBoolean(row["FULLYPAIDSTAT"]);
            AdjustmentTypeSetup = new AdjustmentTypeSetup(UserInfo, Converter.CastToInt(row["LINEITEMSETUPKEY"]));
            return Result.Success;
        }

        public Result Add()
        {
            if (AdjustmentKey > 1)
                return Update();
            try
            {
                AdjustmentKey = Provider.Run("INSERT INTO BILLING.ADJUSTMENT (ACCOUNTKEY, ADJDATE, AMOUNT, STATUS, FULLYPAIDSTAT, LINEITEMSETUPKEY) VALUES (@Account, SYSDATE, @Amount, @Status, @Paid, @Setup)",
                    new[] { P("Account", AccountKey), P("Amount", Amount), P("Status", ((char)Status).ToString()), P("Paid", IsFullyPaid ? "Y" : "N"), P("Setup", AdjustmentTypeSetup.LineItemSetupKey) },
                    command => { command.ExecuteNonQuery(); return (int)command.LastInsertedId; });
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Adjustment not added", e);
            }
        }

        public Result Update()
        {
            try
            {
                Execute("UPDATE BILLING.ADJUSTMENT SET AMOUNT = @Amount, STATUS = @Status, FULLYPAIDSTAT = @Paid WHERE ADJUSTMENTKEY = @Key",
                    P("Amount", Amount), P("Status", ((char)Status).ToString()), P("Paid", IsFullyPaid ? "Y" : "N"), P("Key", AdjustmentKey));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 3, ResultSeverity.Error, "Adjustment " + AdjustmentKey + " not updated", e);
            }
        }
    }
}
