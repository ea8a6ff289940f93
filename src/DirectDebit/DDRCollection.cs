/*
 * Base class for the direct-debit collections: a List<T> paired with a dictionary, so items can be
 * read by position or by a string key that each subclass's Add supplies.
 */
using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public abstract class DDRCollection<T> : List<T>
    {
        private Dictionary<string, T> objDictionary = new Dictionary<string, T>();

        /// <summary>
        /// Hides List&lt;T&gt;.Add. Subclasses append through BaseList, which is typed as
        /// List&lt;T&gt;, so the call reaches the list's own Add instead of recursing.
        /// </summary>
        public abstract void Add(T p_objT);

        protected DDRCollection()
        {
        }

        public System.Collections.Generic.List<T> BaseList
        {
            get
            {
                return this;
            }
        }

        public Dictionary<string, T> DictionaryObject
        {
            get
            {
                return objDictionary;
            }
        }

        public T this[string p_sKey]
        {
            get
            {
                T oObject;
                oObject = default(T);
                // A missing key returns default(T), which is null for these class types, instead
                // of throwing KeyNotFoundException.
                if (!objDictionary.TryGetValue(p_sKey, out oObject))
                {
                    oObject = default(T);
                }
                return oObject;
            }
        }

        /// <summary>
        /// Hides List&lt;T&gt;.Clear. Called through a DDRCollection reference it empties both
        /// stores; called through BaseList or another List&lt;T&gt; reference it empties only the
        /// list.
        /// </summary>
        public virtual void Clear()
        {
            base.Clear();
            objDictionary.Clear();
        }
    }
}
