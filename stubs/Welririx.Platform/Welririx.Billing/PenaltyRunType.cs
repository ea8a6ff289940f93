// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What a penalty run does, stored as one character (BILLING.PENALTY.RUNTYPE). A reversal is spelled Reversal or ReversePenalties: one value.</summary>
    public enum PenaltyRunType
    {
        Penalty = 'N',
        ProjectPenalties = 'P',
        FromAppeal = 'A',
        Automatic = 'T',
        Reversal = 'R',
        ReversePenalties = 'R'
    }
}
