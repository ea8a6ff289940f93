/*
 * Treats two bills as equal when they share account key, penalty line item setup key and cloned
 * penalty key, so a Distinct over bills keeps one bill per such combination.
 */
using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class BillAccountEqualityComparer : IEqualityComparer<Bill>
    {
        public bool Equals(Bill x, Bill y)
        {
            if (ReferenceEquals(x, null))
                return false;
            return x.Account.AccountKey == y.Account.AccountKey && x.PenaltyLineItemSetupKey == y.PenaltyLineItemSetupKey && x.Account.Context.ClonedPenalty.PenaltyKey == y.Account.Context.ClonedPenalty.PenaltyKey;
        }

        public int GetHashCode(Bill obj)
        {
            var accountKey = obj.Account.AccountKey;
                    // XORs the hashes of the same three keys Equals compares, so bills that
                    // compare equal always hash alike.
                    return accountKey.GetHashCode()
                        ^ obj.PenaltyLineItemSetupKey.GetHashCode() 
                        ^ obj.Account.Context.ClonedPenalty.PenaltyKey.GetHashCode();
        }
    }
}
