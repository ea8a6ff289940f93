// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Mapping;

namespace Welririx.Platform.Components
{
    /// <summary>The rows of BILLING.DELINQUENCYGROUP, in the order asked for (DisplayOrder).</summary>
    public class DelinquencyGroupCollection : Component, IDelinquencyGroupCollection
    {
        private readonly List<IDelinquencyGroup> _items = new List<IDelinquencyGroup>();

        public DelinquencyGroupCollection(IAccessUser user) : base(user)
        {
        }

        public Result Load(DBOperativeCollection selectItems, DBOperativeCollection filterItems, DBOperativeCollection orderByItems, bool loadChildren, bool isReadOnly, MappingScope scope)
        {
            _items.Clear();
            string where = filterItems == null || filterItems.Count == 0 ? "" : " WHERE " + string.Join(" AND ", filterItems.Select(f => f.RenderCondition()));
            string order = orderByItems == null || orderByItems.Count == 0 ? "" : " ORDER BY " + string.Join(", ", orderByItems.Select(o => o.Column + (o.Direction == OrderByDirection.Descending ? " DESC" : "")));
            foreach (DataRow row in Query("SELECT * FROM BILLING.DELINQUENCYGROUP delinquencygroup" + where + order + ", delinquencygroup.GROUPKEY").Rows)
            {
                var item = new DelinquencyGroup(UserInfo);
                item.Fill(row);
                _items.Add(item);
            }
            return Result.Success;
        }

        public IEnumerator<IDelinquencyGroup> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
