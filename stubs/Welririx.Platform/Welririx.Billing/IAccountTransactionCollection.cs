// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>Account transactions loaded by where-conditions on the alias ACCTTRAN.</summary>
    public interface IAccountTransactionCollection : IComponent, IEnumerable<IAccountTransaction>
    {
        Result Load(DBOperativeCollection criteria);
    }
}
