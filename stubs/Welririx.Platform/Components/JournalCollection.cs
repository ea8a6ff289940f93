// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    public class JournalCollection : Component, IJournalCollection
    {
        private readonly List<IJournal> _journals = new List<IJournal>();

        public JournalCollection(IAccessUser user) : base(user)
        {
        }

        public int Count { get { return _journals.Count; } }

        public Result Add(IJournal journal)
        {
            _journals.Add(journal);
            return Result.Success;
        }

        public IEnumerator<IJournal> GetEnumerator()
        {
            return _journals.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
