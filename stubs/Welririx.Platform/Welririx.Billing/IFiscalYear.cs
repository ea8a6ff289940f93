// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

using System;
using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>A FiscalYear record; names its table for the SQL builders.</summary>
    public interface IFiscalYear
    {
        DateTime StartDate { get; }
        Result FiscalYearOfdate(DateTime date);

    }
}
