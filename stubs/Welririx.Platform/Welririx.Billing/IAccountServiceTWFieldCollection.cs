// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>The trade-waste fields of an account service.</summary>
    public interface IAccountServiceTWFieldCollection : IEnumerable<IAccountTWField>
    {
        int MaxRecords { get; set; }
        void SetOrderBy(string column, OrderByDirection direction);
    }
}
