// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Mapping;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// Base of the delinquency setup collections: the rows of one table that the filters select, in
    /// the order asked for (DisplayOrder), then by key.
    /// </summary>
    public abstract class DelinquencySetupRows<T> : Component, IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly string _table;
        private readonly string _key;

        protected DelinquencySetupRows(IAccessUser user, string table, string key) : base(user)
        {
            _table = table;
            _key = key;
        }

        protected abstract T Create(DataRow row);

        public Result Load(DBOperativeCollection selectItems, DBOperativeCollection filterItems, DBOperativeCollection orderByItems, bool loadChildren, bool isReadOnly, MappingScope scope)
        {
            _items.Clear();
            string alias = _table.Substring(_table.IndexOf('.') + 1).ToLowerInvariant();
            string where = filterItems == null || filterItems.Count == 0 ? "" : " WHERE " + string.Join(" AND ", filterItems.Select(f => f.RenderCondition()));
            var order = (orderByItems ?? new DBOperativeCollection()).Select(o => o.Column + (o.Direction == OrderByDirection.Descending ? " DESC" : "")).ToList();
            order.Add(alias + "." + _key);
            foreach (DataRow row in Query("SELECT * FROM " + _table + " " + alias + where + " ORDER BY " + string.Join(", ", order)).Rows)
                _items.Add(Create(row));
            return Result.Success;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
