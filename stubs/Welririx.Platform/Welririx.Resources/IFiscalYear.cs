// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

using System;
using Welririx.Core;

namespace Welririx.Resources
{
    /// <summary>A fiscal year (the component "Welririx.Resources.FiscalYear"): the one that holds a date.</summary>
    public interface IFiscalYear
    {
        DateTime StartDate { get; }
        Result FiscalYearOfdate(DateTime date);

    }
}
