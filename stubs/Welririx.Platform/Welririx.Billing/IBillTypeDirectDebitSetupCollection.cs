// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The direct-debit setups of all bill types.</summary>
    public interface IBillTypeDirectDebitSetupCollection : IComponent, IEnumerable<IBillTypeDirectDebitSetup>
    {
        Result Load();
    }
}
