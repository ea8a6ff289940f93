// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace Welririx.Core.Schema
{
    /// <summary>
    /// The business schema of a component: its table, named by the BusinessTable attribute of the
    /// component's class or of an interface it implements, and its attributes.
    /// </summary>
    public class BusinessSchema
    {
        private static readonly ConcurrentDictionary<Type, BusinessSchema> Schemas = new ConcurrentDictionary<Type, BusinessSchema>();

        private BusinessSchema(string table)
        {
            Table = table;
            Attributes = new BusinessAttributeCollection();
        }

        internal string Table { get; private set; }

        public BusinessAttributeCollection Attributes { get; private set; }

        /// <summary>The table (SCHEMA.TABLE) the BusinessTable attribute names for the component, or null.</summary>
        internal static string TableOf(Type component)
        {
            var table = new[] { component }.Concat(component.GetInterfaces())
                .Select(t => t.GetCustomAttribute<BusinessTableAttribute>(false)).FirstOrDefault(a => a != null);
            return table == null ? null : table.Table;
        }

        internal static BusinessSchema For(Type component)
        {
            return Schemas.GetOrAdd(component, type =>
            {
                var table = new[] { type }.Concat(type.GetInterfaces())
                    .Select(t => t.GetCustomAttribute<BusinessTableAttribute>(false)).FirstOrDefault(a => a != null);
                if (table == null)
                    throw new InvalidOperationException("No table is known for " + type.FullName);
                return new BusinessSchema(table.Table);
            });
        }
    }
}
