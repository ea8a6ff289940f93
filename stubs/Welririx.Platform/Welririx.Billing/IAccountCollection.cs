// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>A set of accounts loaded by where-operatives.</summary>
    public interface IAccountCollection : IComponent, IEnumerable<IAccount>
    {
        int MaxRecords { get; set; }
        bool AutoPage { get; set; }
        int Count { get; }
        Result Load(DBOperativeCollection criteria);
        Result BatchUpdateCreditFlag(List<int> accountKeys, int commitNumber);
    }
}
