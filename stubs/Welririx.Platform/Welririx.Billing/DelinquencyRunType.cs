// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>
    /// What a delinquency run does. The batches name the kinds one way (General, LienCollection,
    /// Dec, Advance, CheckState) and the dispatcher another (COLLECTIONS, LIENS, RECALCBYDEC,
    /// ADVANCE, DELINQUENCY): each pair is one value.
    /// </summary>
    public enum DelinquencyRunType
    {
        None = 0,
        Internal = 1,
        CheckState = 2,
        DELINQUENCY = 2,
        General = 3,
        COLLECTIONS = 3,
        LienCollection = 4,
        LIENS = 4,
        Dec = 5,
        RECALCBYDEC = 5,
        Advance = 6,
        ADVANCE = 6,
        AutoCollection = 7,
        AutoDecAndResolve = 8,
        INCREMENT = 9,
        PAYOFF = 10,
        RECALCIMMEDRES = 11,
        RECALCAT = 12,
        PAYMENTREVERSAL = 13,
        TRANSFER = 14
    }
}
