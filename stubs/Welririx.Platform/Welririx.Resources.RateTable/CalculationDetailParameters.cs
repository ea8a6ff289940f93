// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core.Data;

namespace Welririx.Resources.RateTable
{
    /// <summary>The calculation details of a rate-table charge: one parameter collection a detail row, each tied to its table calculation.</summary>
    public class CalculationDetailParameters : ArrayList
    {
        private readonly Dictionary<DBParameterCollection, ICalculationTable> _tables = new Dictionary<DBParameterCollection, ICalculationTable>();

        /// <summary>Adds one detail row's parameters and the table calculation it belongs to.</summary>
        public void Add(DBParameterCollection parameters, ICalculationTable table)
        {
            Add(parameters);
            if (table != null)
                _tables[parameters] = table;
        }

        public ICalculationTable GetAssociatedTableCalculation(DBParameterCollection parameters)
        {
            ICalculationTable table;
            return _tables.TryGetValue(parameters, out table) ? table : null;
        }

        public IEnumerable<ICalculationTable> GetAllTableCalculations()
        {
            return _tables.Values.Distinct().ToList();
        }

        public void CopyAssociationsFrom(CalculationDetailParameters other)
        {
            foreach (var pair in other._tables)
                _tables[pair.Key] = pair.Value;
        }
    }
}
