// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The delinquency records of one account.</summary>
    public interface IAccountDelinquencyCollection : IComponent, IEnumerable<IAccountDelinquency>
    {
        int Account { get; set; }
        Result LoadAccountDelinquencies();
    }
}
