// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>Type of a line-item setup (LINEITEMSETUP.TYPEINDICATOR, stored as its number). Where the code spells one type two ways, both names are one value.</summary>
    public enum LineItemSetupTypeIndicator
    {
        Utility = 1,
        Service = 2,
        Oneoff = 3,
        Adjustment = 4,
        Payment = 5,
        Payrev = 6,
        NSF = 7,
        Penalty = 8,
        Deposit = 9,
        Dep_Adjustment = 10,
        CDR_Deposit = 11,
        CDR_Standard = 12,
        CDR_At_Cost = 13,
        Refund = 14,
        Surcharge_Discount = 15,
        SettlementSchedule = 16,
        PreviousBalance = 17,
        LateFee = Oneoff,
        DepositRefund = 20,
        PrincipalAdjustment = 21,
        Charge = Service,
        CategoryCharge = Service,
        OneOffCharge = Oneoff,
        AdjustmentCharge = Adjustment,
        PaymentReversal = Payrev,
        DepositCharge = Deposit,
        DepositAdjustment = Dep_Adjustment,
        DepositFee = CDR_Deposit,
        DepositChargeOrRefund = CDR_Deposit,
        StandardFee = CDR_Standard,
        AtCostFee = CDR_At_Cost,
        Surcharge = Surcharge_Discount,
        Income = 22,
        OneTime = Oneoff
    }
}
