// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;

namespace Welririx.Billing
{
    /// <summary>A trade waste of an account.</summary>
    public interface IAccountTradeWaste
    {
        int AccountTradeWasteKey { get; }
        IAccountService AccountService { get; }
        IEnumerable<IAccountWaste> AccountWastes { get; }
        bool IsBilled { get; }
        DateTime OutDateTime { get; }
    }
}
