// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>A trade-waste field of an account service.</summary>
    public interface IAccountTWField
    {
        ITradeWasteField TradeWasteFieldKey { get; }
        DateTime EffectiveDate { get; }
        DateTime ExpireDate { get; }
        double ResultValue { get; }
    }
}
