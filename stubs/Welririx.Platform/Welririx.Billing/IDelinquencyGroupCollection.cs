// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Mapping;

namespace Welririx.Billing
{
    /// <summary>The DelinquencyGroup rows, loaded by where- and order-operatives.</summary>
    public interface IDelinquencyGroupCollection : IComponent, IEnumerable<IDelinquencyGroup>
    {
        Result Load(DBOperativeCollection selectItems, DBOperativeCollection filterItems, DBOperativeCollection orderByItems, bool loadChildren, bool isReadOnly, MappingScope scope);
    }
}
