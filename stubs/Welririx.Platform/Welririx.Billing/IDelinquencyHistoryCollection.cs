// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>Delinquency history rows and the query of their milestone notices.</summary>
    public interface IDelinquencyHistoryCollection : IComponent
    {
        string GetDelinquencyHistoryCorrespondenceQuery(string criteria);
    }
}
