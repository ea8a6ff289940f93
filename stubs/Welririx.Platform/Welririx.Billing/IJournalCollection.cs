// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The journals made in one batch.</summary>
    public interface IJournalCollection : IComponent, IEnumerable<IJournal>
    {
        int Count { get; }
        Result Add(IJournal journal);
    }
}
