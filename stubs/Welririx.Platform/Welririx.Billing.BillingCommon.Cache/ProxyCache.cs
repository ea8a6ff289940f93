// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>Components by key, each loaded once (from the database on the first request).</summary>
    public class ProxyCache<T>
    {
        private readonly Dictionary<int, T> _items = new Dictionary<int, T>();
        private readonly Func<int, T> _load;

        public ProxyCache(Func<int, T> load)
        {
            _load = load;
        }

        public void Add(int key, T item)
        {
            _items[key] = item;
        }

        /// <summary>The cached component of the key, loaded on a miss.</summary>
        public Result TryGetValue(int key, out T item)
        {
            if (_items.TryGetValue(key, out item))
                return Result.Success;
            try
            {
                item = _load(key);
                _items[key] = item;
                return Result.Success;
            }
            catch (ResultException e)
            {
                return e.Result;
            }
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
