// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Concurrent;
using Welririx.Core;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>Components by key, each loaded once: the first TryGetValue of a key loads it.</summary>
    public class ProxyCache<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> _items = new ConcurrentDictionary<TKey, TValue>();
        private readonly Func<TKey, TValue> _load;

        public ProxyCache(Func<TKey, TValue> load)
        {
            _load = load;
        }

        public void Add(TKey key, TValue item)
        {
            _items[key] = item;
        }

        public Result TryGetValue(TKey key, out TValue value)
        {
            try
            {
                value = _items.GetOrAdd(key, _load);
                return Result.Success;
            }
            catch (ResultException e)
            {
                value = default(TValue);
                return e.Result;
            }
            catch (Exception e)
            {
                value = default(TValue);
                return new Result(this, 1, ResultSeverity.Error, "Not loaded: " + key, e);
            }
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
