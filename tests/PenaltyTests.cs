/*
 * Runs the penalty job against a seeded database and checks the rows it leaves through SQL. Each
 * test first calls Seed, which deletes and reinserts a fixed set of accounts, bills, line items, a
 * penalty table and penalty runs, so no test depends on what another test wrote. The reversal and
 * waiver tests first run penalty run 601 so there are charges to take back. Every test compares
 * sums from Penalties with amounts worked from the penalty table's 5.00 flat and 1.5 percent
 * charges.
 */
using System.IO;
using Host;
using Xunit;

namespace Tests
{
    public class PenaltyTests
    {
        /// <summary>
        /// Accounts 601 and 602 owe overdue bills (line items of 100 and 50, and 80); account 603's bill
        /// is paid. The penalty table charges 5.00 flat and 1.5 percent a line item every 30 days.
        /// Run 601 is a penalty run, 602 a projection (both of billing cycle PT, the accounts' own),
        /// 603 the reversal of 601 (one account a commit), 604 the waiver of the line items listed for
        /// it (line item 60001), 605 the waiver of run 601 by adjustment 6901 (one account a batch),
        /// 606 an appeal for account 602, 607 a cancel/re-bill penalty run of cycle PT.
        /// </summary>
        private static void Seed()
        {
            // The deletes run before the inserts so a rerun starts from the same rows. The
            // LINEITEMPENALTYSTAGE delete must come before the LINEITEMPENALTY one because its
            // subquery finds the keys through LINEITEMPENALTY. Account 603's line item is charged
            // 60 and then paid 60 on 2026-11-05, so it owes nothing.
            Db.Exec(@"DELETE FROM BILLING.ACCOUNT WHERE ACCOUNTKEY IN (601,602,603);
DELETE FROM BILLING.BILL WHERE BILLKEY IN (6001,6002,6003);
DELETE FROM BILLING.LINEITEM WHERE LINEITEMKEY IN (60001,60002,60003,60004);
DELETE FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY IN (601,602,603);
DELETE FROM BILLING.LINEITEMPENALTYSTAGE WHERE LINEITEMPENALTYKEY IN (SELECT LINEITEMPENALTYKEY FROM BILLING.LINEITEMPENALTY WHERE ACCOUNTKEY IN (601,602,603));
DELETE FROM BILLING.LINEITEMPENALTY WHERE ACCOUNTKEY IN (601,602,603);
DELETE FROM BILLING.ACCOUNTACTIVITY WHERE ACCOUNTKEY IN (601,602,603);
DELETE FROM BILLING.PENALTY WHERE PENALTYKEY BETWEEN 601 AND 607;
DELETE FROM BILLING.PENALTYLINEITEMS WHERE PENALTYRUNKEY BETWEEN 601 AND 607;
DELETE FROM BILLING.ADJUSTMENT WHERE ADJUSTMENTKEY = 6901;
DELETE FROM BILLING.PAYMENT WHERE PAYKEY = 6801;
DELETE FROM BILLING.APPROVALLINK WHERE LINEITEMSETUPKEY = 62;
DELETE FROM BILLING.BILLTYPE WHERE BILLTYPEKEY = 6;
DELETE FROM BILLING.BILLTYPELINEITEMSETUP WHERE BILLTYPEKEY = 6;
DELETE FROM BILLING.LINEITEMSETUP WHERE LINEITEMSETUPKEY IN (61,62);
DELETE FROM BILLING.PENALTYTABLE WHERE PENALTYTABLEKEY = 66;
DELETE FROM BILLING.PENALTYTABLEDETAIL WHERE PENALTYTABLEKEY = 66;
INSERT INTO BILLING.BILLTYPE (BILLTYPEKEY) VALUES (6);
INSERT INTO BILLING.LINEITEMSETUP (LINEITEMSETUPKEY, PENALTYCODEKEY, TYPEINDICATOR, ONEOFFOPTIONINDICATOR, EFFDATE) VALUES (61, 65, 2, 0, '2020-01-01'), (62, 1, 8, 0, '2020-01-01');
INSERT INTO BILLING.BILLTYPELINEITEMSETUP (BILLTYPEKEY, LINEITEMSETUPKEY) VALUES (6, 61), (6, 62);
INSERT INTO BILLING.PENALTYTABLE (PENALTYTABLEKEY, PENALTYCODEKEY, EFFDATE) VALUES (66, 65, '2020-01-01');
INSERT INTO BILLING.PENALTYTABLEDETAIL (PENALTYTABLEDETAILKEY, PENALTYTABLEKEY, CHARGETYPE, CHARGEAMOUNT, FREQUENCYDAYS) VALUES (661, 66, 'F', 5, 30), (662, 66, 'P', 1.5, 30);
INSERT INTO BILLING.ACCOUNT (ACCOUNTKEY, ACCOUNTNUMBER, BILLINGCYCLE) VALUES (601, 'P-601', 'PT'), (602, 'P-602', 'PT'), (603, 'P-603', 'PT');
INSERT INTO BILLING.BILL (BILLKEY, ACCOUNTKEY, BILLTYPEKEY, BILLDATE, BILLPERFRDATE, DELINQUENTDATE, PAIDSTAT) VALUES
 (6001, 601, 6, '2026-10-25', '2026-10-01', '2026-11-15', 'N'), (6002, 602, 6, '2026-10-25', '2026-10-01', '2026-11-15', 'N'),
 (6003, 603, 6, '2026-10-25', '2026-10-01', '2026-11-15', 'Y');
INSERT INTO BILLING.LINEITEM (LINEITEMKEY, BILLKEY, LINEITEMSETUPKEY, PENALTYDATE, PAIDSTAT) VALUES
 (60001, 6001, 61, '2026-11-15', 'N'), (60002, 6001, 61, '2026-11-15', 'N'), (60003, 6002, 61, '2026-11-15', 'N'), (60004, 6003, 61, '2026-11-15', 'Y');
INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, LINEITEMKEY, TRANDATE, TRANAMT, TRANSACTIONTYPE, TRANSACTIONDESIGNATOR) VALUES
 (601, 60001, '2026-10-25', 100, 3, 1), (601, 60002, '2026-10-25', 50, 3, 1), (602, 60003, '2026-10-25', 80, 3, 1),
 (603, 60004, '2026-10-25', 60, 3, 1), (603, 60004, '2026-11-05', -60, 9, 1);
INSERT INTO BILLING.PENALTY (PENALTYKEY, RUNTYPE, RUNDATE, REVERSALOFRUNKEY, BILLINGCYCLE) VALUES
 (601, 'N', '2026-12-01', 1, 'PT'), (602, 'P', '2026-12-01', 1, 'PT'), (604, 'R', '2026-12-02', 1, NULL);
INSERT INTO BILLING.PENALTY (PENALTYKEY, RUNTYPE, RUNDATE, REVERSALOFRUNKEY, COMMITNUMBER) VALUES (603, 'R', '2026-12-02', 601, 1);
INSERT INTO BILLING.ADJUSTMENT (ADJUSTMENTKEY, ACCOUNTKEY, STATUS, LINEITEMSETUPKEY) VALUES (6901, 601, 'P', 62);
INSERT INTO BILLING.PENALTY (PENALTYKEY, RUNTYPE, RUNDATE, REVERSALOFRUNKEY, ADJUSTMENTKEY, COMMITNUMBER) VALUES (605, 'R', '2026-12-02', 601, 6901, 1);
INSERT INTO BILLING.PENALTY (PENALTYKEY, RUNTYPE, RUNDATE, ACCOUNTKEY, BILLINGCYCLE, CANCELREBILL) VALUES (606, 'A', '2026-12-01', 602, NULL, 'N'), (607, 'N', '2026-12-01', 1, 'PT', 'Y');
INSERT INTO BILLING.PENALTYLINEITEMS (PENALTYRUNKEY, LINEITEMKEY) VALUES (604, 60001);");
        }

        private static decimal Penalties(string where)
        {
            // Only transactions of designators 8 and 9 are summed, and the seeded charges carry
            // designator 1, so only rows written by the job or by a test count. NVL turns an empty
            // match into 0. The where text is appended to the SQL as it stands.
            return Db.Decimal("SELECT NVL(SUM(TRANAMT), 0) FROM BILLING.ACCTTRAN WHERE TRANSACTIONDESIGNATOR IN (8, 9) AND " + where);
        }

        [Fact]
        public void PenaltyRunChargesTheOverdueLineItemsOnlyAndRecordsItsTotals()
        {
            Seed();

            // The second argument is 1 here, while the reversal and cancel/re-bill tests pass 2.
            // TextWriter.Null discards whatever the job writes to it.
            var result = Jobs.Penalty(Db.User(), 601, 1, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            // Each overdue line item pays the 5.00 flat charge plus 1.5 percent of its amount: 100
            // gives 5 + 1.50 = 6.50, 50 gives 5 + 0.75 = 5.75, and 80 gives 5 + 1.20 = 6.20.
            Assert.Equal(6.50m, Penalties("LINEITEMKEY = 60001"));
            Assert.Equal(5.75m, Penalties("LINEITEMKEY = 60002"));
            Assert.Equal(6.20m, Penalties("LINEITEMKEY = 60003"));
            Assert.Equal(0m, Penalties("ACCOUNTKEY = 603"));
            // The penalty date moves from 2026-11-15 to the run date 2026-12-01 plus the table's
            // 30 frequency days.
            Assert.Equal("2026-12-31", Db.Text("SELECT TO_CHAR(PENALTYDATE, 'YYYY-MM-DD') FROM BILLING.LINEITEM WHERE LINEITEMKEY = 60001"));
            // The fields are accounts penalised, accounts in total, exceptions and amount. Paid
            // account 603 is in neither count, and 6.50 + 5.75 + 6.20 = 18.45.
            Assert.Equal("2|2|0|18.45", Db.Text("SELECT NUMBEROFACCOUNTS || '|' || TOTALNUMBEROFACCOUNTS || '|' || NUMBEROFEXCEPTIONS || '|' || TOTALAMOUNT FROM BILLING.PENALTY WHERE PENALTYKEY = 601"));
        }

        /// <summary>A line item never penalised has no penalty date yet: it is penalised from its bill's delinquent date.</summary>
        [Fact]
        public void PenaltyRunChargesALineItemWithNoPenaltyDateYet()
        {
            Seed();
            // Only the date is cleared, so the amount charged and the new date match the first
            // test's.
            Db.Exec("UPDATE BILLING.LINEITEM SET PENALTYDATE = NULL WHERE LINEITEMKEY = 60002");

            var result = Jobs.Penalty(Db.User(), 601, 1, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal(5.75m, Penalties("LINEITEMKEY = 60002"));
            Assert.Equal("2026-12-31", Db.Text("SELECT TO_CHAR(PENALTYDATE, 'YYYY-MM-DD') FROM BILLING.LINEITEM WHERE LINEITEMKEY = 60002"));
        }

        [Fact]
        public void ProjectionRunWritesNoPenalty()
        {
            Seed();

            var result = Jobs.Penalty(Db.User(), 602, 1, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            // A projection records the same 18.45 total that run 601 charges, but it writes no
            // penalty transaction and leaves the penalty dates as seeded.
            Assert.Equal(0m, Penalties("ACCOUNTKEY IN (601, 602, 603)"));
            Assert.Equal("2026-11-15", Db.Text("SELECT TO_CHAR(PENALTYDATE, 'YYYY-MM-DD') FROM BILLING.LINEITEM WHERE LINEITEMKEY = 60001"));
            Assert.Equal(18.45m, Db.Decimal("SELECT TOTALAMOUNT FROM BILLING.PENALTY WHERE PENALTYKEY = 602"));
        }

        [Fact]
        public void AppealRunChargesTheAppealedAccountOnly()
        {
            Seed();

            // Run 606 names account 602 itself and has no billing cycle.
            var result = Jobs.Penalty(Db.User(), 606, 1, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal(0m, Penalties("ACCOUNTKEY = 601"));
            // Only 602's 6.20 is charged, under the appeal run's key and dated at its run date.
            Assert.Equal(6.20m, Penalties("ACCOUNTKEY = 602 AND PENALTYKEY = 606 AND TRANDATE = '2026-12-01'"));
        }

        [Fact]
        public void CancelRebillRunDatesItsPenaltiesAtTheClock()
        {
            Seed();

            // Run 607 is flagged CANCELREBILL 'Y' and covers the same cycle PT as run 601.
            var result = Jobs.Penalty(Db.User(), 607, 2, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            // The charges, 18.45 for both accounts together, are dated at or after the database's
            // current date rather than at the run date 2026-12-01.
            Assert.Equal(18.45m, Penalties("ACCOUNTKEY IN (601, 602) AND PENALTYKEY = 607 AND TRANDATE >= CURDATE()"));
        }

        [Fact]
        public void ReversalRunTakesBackThePenaltiesOfTheRunOnTwoWorkers()
        {
            Seed();
            Assert.True(Jobs.Penalty(Db.User(), 601, 1, TextWriter.Null).IsSuccess);
            // A posted payment of 1 is applied against run 601's penalty on line item 60001 as a
            // designator 8 row, so the reversal has to handle money already paid on a penalty.
            Db.Exec(@"INSERT INTO BILLING.PAYMENT (PAYKEY, STATUS, ACCOUNTKEY, AMOUNT) VALUES (6801, 'POSTED', 601, 1);
INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, PAYKEY, LINEITEMKEY, TRANDATE, TRANAMT, TRANSACTIONTYPE, TRANSACTIONDESIGNATOR, PENALTYKEY) VALUES (601, 6801, 60001, '2026-12-05', -1, 9, 8, 601);");

            var result = Jobs.Penalty(Db.User(), 603, 2, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            // The 18.45 charged, the -1 payment row and the rows the reversal writes net to zero.
            Assert.Equal(0m, Penalties("ACCOUNTKEY IN (601, 602)"));
            // The reversal rows carry run 603's key, name run 601 as their source and are dated at
            // the reversal's run date 2026-12-02, for minus the full 18.45.
            Assert.Equal(-18.45m, Penalties("PENALTYKEY = 603 AND SOURCEKEY = 601 AND TRANDATE = '2026-12-02'"));
            Assert.Equal(0m, Db.Decimal("SELECT COUNT(*) FROM BILLING.ACCOUNTACTIVITY WHERE ACCOUNTKEY IN (601, 602)"));
            // The penalty date returns to the value it had before run 601 advanced it.
            Assert.Equal("2026-11-15", Db.Text("SELECT TO_CHAR(PENALTYDATE, 'YYYY-MM-DD') FROM BILLING.LINEITEM WHERE LINEITEMKEY = 60001"));
            // The rows of payment 6801 net to zero, so the reversal writes an offset of +1 against
            // the -1 that was applied to the penalty.
            Assert.Equal(0m, Db.Decimal("SELECT SUM(TRANAMT) FROM BILLING.ACCTTRAN WHERE PAYKEY = 6801"));
            // The run row counts the same two accounts as run 601 and records the negated total.
            Assert.Equal("2|2|-18.45", Db.Text("SELECT NUMBEROFACCOUNTS || '|' || TOTALNUMBEROFACCOUNTS || '|' || TOTALAMOUNT FROM BILLING.PENALTY WHERE PENALTYKEY = 603"));
        }

        [Fact]
        public void WaiverByLineItemListWaivesOnlyTheListedLineItems()
        {
            Seed();
            Assert.True(Jobs.Penalty(Db.User(), 601, 1, TextWriter.Null).IsSuccess);

            // Run 604 lists only line item 60001 in PENALTYLINEITEMS.
            var result = Jobs.Penalty(Db.User(), 604, 1, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            // The listed line item nets to zero, while 60002 and 60003 keep the charges from run
            // 601.
            Assert.Equal(0m, Penalties("LINEITEMKEY = 60001"));
            Assert.Equal(5.75m, Penalties("LINEITEMKEY = 60002"));
            Assert.Equal(6.20m, Penalties("LINEITEMKEY = 60003"));
        }

        [Fact]
        public void WaiverByAdjustmentPostsTheAdjustmentForTheWaivedTotal()
        {
            Seed();
            Assert.True(Jobs.Penalty(Db.User(), 601, 1, TextWriter.Null).IsSuccess);

            // Run 605 waives all of run 601 through adjustment 6901, which belongs to account 601.
            var result = Jobs.Penalty(Db.User(), 605, 1, TextWriter.Null);

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal(0m, Penalties("ACCOUNTKEY IN (601, 602)"));
            // The adjustment's status goes from P to A, it is marked fully paid, and its amount is
            // minus the waived 18.45, which spans both accounts.
            Assert.Equal("A|Y|-18.45", Db.Text("SELECT STATUS || '|' || FULLYPAIDSTAT || '|' || AMOUNT FROM BILLING.ADJUSTMENT WHERE ADJUSTMENTKEY = 6901"));
        }
    }
}
