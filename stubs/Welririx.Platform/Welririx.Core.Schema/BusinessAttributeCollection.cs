// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Concurrent;

namespace Welririx.Core.Schema
{
    /// <summary>The attributes of a business schema by name; an attribute is stored in the column of its name in capitals.</summary>
    public class BusinessAttributeCollection
    {
        private readonly ConcurrentDictionary<string, BusinessAttribute> _attributes = new ConcurrentDictionary<string, BusinessAttribute>(StringComparer.OrdinalIgnoreCase);

        public BusinessAttribute this[string name]
        {
            get { return _attributes.GetOrAdd(name, n => new BusinessAttribute(n.ToUpperInvariant())); }
        }
    }
}
