// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Billing
{
    /// <summary>The trade wastes of an account.</summary>
    public interface IAccountTradeWasteCollection : IEnumerable<IAccountTradeWaste>
    {

    }
}
