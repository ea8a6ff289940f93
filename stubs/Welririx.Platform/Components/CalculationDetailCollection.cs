// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>The calculation lines of a priced charge.</summary>
    public class CalculationDetailCollection : Component, ICalculationDetailCollection
    {
        private readonly List<DBParameterCollection> _details = new List<DBParameterCollection>();

        public CalculationDetailCollection(IAccessUser user) : base(user)
        {
        }

        public void Add(DBParameterCollection detail)
        {
            _details.Add(detail);
        }

        /// <summary>
        /// Stores each detail (RESOURCES_RATETABLE.CALCULATIONDETAIL) with a rate row
        /// (BILLING.LINEITEMRATE) whose chargeColumn holds the key of the charge just inserted
        /// (LAST_INSERT_ID) in the caller's transaction.
        /// </summary>
        internal void SaveForLastInsertedCharge(string chargeColumn, int accountKey)
        {
            foreach (DBParameterCollection detail in _details)
            {
                Execute("INSERT INTO RESOURCES_RATETABLE.CALCULATIONDETAIL (CALCULATIONDETAILKEY, " + string.Join(", ", detail.Select(p => p.Name.TrimStart('@'))) +
                        ") VALUES (RESOURCES_RATETABLE.ZEQ_CALCULATIONDETAIL.NEXTVAL, " + string.Join(", ", detail.Select(p => "@" + p.Name.TrimStart('@'))) + ")", detail.ToArray());
                Execute("INSERT INTO BILLING.LINEITEMRATE (LINEITEMRATEKEY, ACCOUNTKEY, " + chargeColumn + ", CALCULATIONDETAILKEY, ADDBY) VALUES " +
                        "(BILLING.ZEQ_LINEITEMRATE.NEXTVAL, @Account, LAST_INSERT_ID(), RESOURCES_RATETABLE.ZEQ_CALCULATIONDETAIL.CURRVAL, @AddBy)",
                    P("Account", accountKey), P("AddBy", UserInfo.UserName));
            }
        }
    }
}
