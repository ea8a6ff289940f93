// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core.Business;

namespace Welririx.Resources.RateTable
{
    /// <summary>The calculation details of a priced charge.</summary>
    public interface ICalculationDetailCollection : IComponent, IEnumerable<CalculationDetail>
    {
        void Add(string description, decimal amount);
    }
}
