// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.Paging
{
    /// <summary>Pages through a list of keys, MaxRecords at a time (0 = all at once).</summary>
    public class ListPager<T>
    {
        private readonly List<T> _all;
        private int _next;

        public ListPager(IEnumerable<T> items)
        {
            _all = items == null ? new List<T>() : items.ToList();
            List = new List<T>();
        }

        public int MaxRecords { get; set; }

        /// <summary>The current page.</summary>
        public List<T> List { get; private set; }

        public int Count { get { return _all.Count; } }

        public bool? HasPaged { get { return _next > 0; } }

        public bool? HasMoreRecords { get { return _next < _all.Count; } }

        /// <summary>All items in batches of MaxRecords (1000 when not set).</summary>
        public IEnumerable<Welririx.Core.Collection.ICollection> Batches
        {
            get
            {
                int size = MaxRecords > 0 ? MaxRecords : 1000;
                for (int i = 0; i < _all.Count; i += size)
                    yield return new Batch(_all.Skip(i).Take(size).ToList());
            }
        }

        private class Batch : List<T>, Welririx.Core.Collection.ICollection
        {
            public Batch(List<T> items)
                : base(items)
            {
            }
        }

        public int GetTotalCount()
        {
            return _all.Count;
        }

        /// <summary>Moves to the next page; false when there is none.</summary>
        public bool PageNext()
        {
            lock (_all)
            {
                int size = MaxRecords > 0 ? MaxRecords : _all.Count;
                List = _all.Skip(_next).Take(size).ToList();
                _next += List.Count;
                return List.Count > 0;
            }
        }
    }
}
