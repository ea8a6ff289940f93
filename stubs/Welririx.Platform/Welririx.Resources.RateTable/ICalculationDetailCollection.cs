// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Resources.RateTable
{
    /// <summary>The calculation details of a priced charge: one rated detail row's parameters each.</summary>
    public interface ICalculationDetailCollection : IComponent
    {
        void Add(DBParameterCollection detail);
    }
}
