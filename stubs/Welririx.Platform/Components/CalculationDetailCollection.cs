// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core.AccessControl;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>The calculation lines of a priced charge.</summary>
    public class CalculationDetailCollection : Component, ICalculationDetailCollection
    {
        private readonly List<CalculationDetail> _details = new List<CalculationDetail>();

        public CalculationDetailCollection(IAccessUser user) : base(user)
        {
        }

        public void Add(string description, decimal amount)
        {
            _details.Add(new CalculationDetail { Description = description, Amount = amount });
        }

        public IEnumerator<CalculationDetail> GetEnumerator()
        {
            return _details.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
