using System.IO;
using Host;
using Welririx.Core;
using Xunit;

namespace Tests
{
    public class BillGenerationTests
    {
        private const int Run = 8401;

        /// <summary>
        /// A CDR bill type with at-cost, standard and deposit fee setups; four accounts, three of
        /// them with open fees (account 8201 two of different kinds) and 8204 with none.
        /// </summary>
        private static void Seed()
        {
            Db.Exec(@"DELETE FROM BILLING.LINEITEM WHERE BILLKEY IN (SELECT BILLKEY FROM BILLING.BILL WHERE BILLRUNKEY = 8401);
DELETE FROM BILLING.BILL WHERE BILLRUNKEY = 8401;
DELETE FROM BILLING.BILLRUNACTIVITY WHERE BILLRUNKEY = 8401;
DELETE FROM BILLING.BILLRUN WHERE BILLRUNKEY = 8401;
DELETE FROM BILLING.ACCOUNTACTIVITY WHERE ACCOUNTKEY BETWEEN 8201 AND 8204;
DELETE FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY BETWEEN 8201 AND 8204;
DELETE FROM CDR.APFEE WHERE APFEEKEY BETWEEN 8301 AND 8304;
DELETE FROM BILLING.ACCOUNT WHERE ACCOUNTKEY BETWEEN 8201 AND 8204;
DELETE FROM BILLING.BILLTYPELINEITEMSETUP WHERE BILLTYPEKEY = 8001;
DELETE FROM BILLING.LINEITEMSETUP WHERE LINEITEMSETUPKEY BETWEEN 8101 AND 8103;
DELETE FROM BILLING.BILLTYPE WHERE BILLTYPEKEY = 8001;
DELETE FROM BILLING.CLASS WHERE CODE = 'CDRT';
INSERT INTO BILLING.CLASS (CODE) VALUES ('CDRT');
INSERT INTO BILLING.BILLTYPE (BILLTYPEKEY, BILLTYPE, BILLINGFAMILY, EFFDATE) VALUES (8001, 'CDR fees', 4, '2020-01-01');
INSERT INTO BILLING.LINEITEMSETUP (LINEITEMSETUPKEY, CODE, TYPEINDICATOR, PRINTTEXT, EFFDATE) VALUES
 (8101, 'ATCOST', 13, 'At-cost fee', '2020-01-01'),
 (8102, 'STANDARD', 12, 'Standard fee', '2020-01-01'),
 (8103, 'DEPOSIT', 11, 'Deposit fee', '2020-01-01');
INSERT INTO BILLING.BILLTYPELINEITEMSETUP (BILLTYPEKEY, LINEITEMSETUPKEY, PRINTORDER, CALCULATIONORDER) VALUES (8001, 8101, 1, 1), (8001, 8102, 2, 2), (8001, 8103, 3, 3);
INSERT INTO BILLING.ACCOUNT (ACCOUNTKEY, ACCOUNTNUMBER, ACCOUNTSTATUS, ACCTCLASS) VALUES
 (8201, 'CDR-1', 'A', 'CDRT'), (8202, 'CDR-2', 'A', 'CDRT'), (8203, 'CDR-3', 'A', 'CDRT'), (8204, 'CDR-4', 'A', 'CDRT');
INSERT INTO CDR.APFEE (APFEEKEY, BILLACCTKEY, STAT, QTY, AMT) VALUES
 (8301, 8201, 'O', 1, 50.00), (8302, 8201, 'O', 2, 10.00), (8303, 8202, 'O', 1, 25.00), (8304, 8203, 'O', 1, 100.00);
INSERT INTO BILLING.ACCOUNTACTIVITY (ACCOUNTKEY, LINEITEMSETUPKEY, APPFEEKEY) VALUES
 (8201, 8101, 8301), (8201, 8102, 8302), (8202, 8102, 8303), (8203, 8103, 8304);
INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, TRANDATE, TRANAMT, TRANSACTIONTYPE, TRANSACTIONDESIGNATOR, APPFEEKEY) VALUES
 (8201, '2026-11-05', 50.00, 3, 2, 8301), (8201, '2026-11-06', 10.00, 3, 2, 8302), (8202, '2026-11-07', 25.00, 3, 2, 8303), (8203, '2026-11-08', 100.00, 3, 5, 8304);
INSERT INTO BILLING.BILLRUN (BILLRUNKEY, RUNTYPE, BILLTYPEKEY, COMMITNUMBER, BILLPERFRDATE, BILLPERTODATE, BILLDATE, DUEDATE) VALUES
 (8401, 1, 8001, 100, '2026-11-01', '2026-11-30', '2026-12-01', '2026-12-21');");
        }

        private static Result Bill()
        {
            return Jobs.Bill(Db.User(), Run, 1, TextWriter.Null);
        }

        [Fact]
        public void CdrRunCalculatesAndSavesOneBillPerAccountWithFees()
        {
            Seed();

            var result = Bill();

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal(3m, Db.Decimal("SELECT COUNT(*) FROM BILLING.BILL WHERE BILLRUNKEY = 8401"));
            Assert.Equal(0m, Db.Decimal("SELECT COUNT(*) FROM BILLING.BILL WHERE BILLRUNKEY = 8401 AND ACCOUNTKEY = 8204"));
            // Account 8201: an at-cost fee (principal) and a standard fee (deposit), one line item each.
            Assert.Equal("At-cost fee 50.00|Standard fee 10.00", Db.Text(
                "SELECT GROUP_CONCAT(L.PRINTTEXT || ' ' || L.LINEITEMAMT ORDER BY L.PRINTORDER SEPARATOR '|') FROM BILLING.LINEITEM L " +
                "INNER JOIN BILLING.BILL B ON B.BILLKEY = L.BILLKEY WHERE B.BILLRUNKEY = 8401 AND B.ACCOUNTKEY = 8201"));
            Assert.Equal("50.00|10.00|N", Db.Text("SELECT PRINCIPALTOTALAMOUNT || '|' || DEPOSITLINEITEMSAMOUNT || '|' || POSTEDFLAG FROM BILLING.BILL WHERE BILLRUNKEY = 8401 AND ACCOUNTKEY = 8201"));
            Assert.Equal("Deposit fee 100.00", Db.Text(
                "SELECT L.PRINTTEXT || ' ' || L.LINEITEMAMT FROM BILLING.LINEITEM L INNER JOIN BILLING.BILL B ON B.BILLKEY = L.BILLKEY WHERE B.BILLRUNKEY = 8401 AND B.ACCOUNTKEY = 8203"));
            // Every fee's activity now points at its bill and line item.
            Assert.Equal(0m, Db.Decimal("SELECT COUNT(*) FROM BILLING.ACCOUNTACTIVITY WHERE ACCOUNTKEY BETWEEN 8201 AND 8204 AND (BILLKEY = 1 OR LINEITEMKEY = 1)"));
            Assert.Equal("Y|N", Db.Text("SELECT CALCULATEDFLAG || '|' || PROCESSINGFLAG FROM BILLING.BILLRUN WHERE BILLRUNKEY = 8401"));
        }

        /// <summary>
        /// Posting a calculated run: the first posting statement (UPDATE ... SET (col) = (subquery))
        /// cannot run on MariaDB, so the run fails and its posting transaction leaves nothing posted.
        /// </summary>
        [Fact]
        public void CdrPostingIsAllOrNothing()
        {
            Seed();
            Assert.True(Bill().IsSuccess);
            Db.Exec("UPDATE BILLING.BILLRUN SET POSTINGFLAG = 'Y' WHERE BILLRUNKEY = 8401");

            var error = Assert.Throws<ResultException>(() => Bill());

            Assert.Contains("att.lineitemkey", error.Result.Description);
            Assert.Equal(0m, Db.Decimal("SELECT COUNT(*) FROM BILLING.BILL WHERE BILLRUNKEY = 8401 AND POSTEDFLAG = 'Y'"));
            Assert.Equal(0m, Db.Decimal("SELECT COUNT(*) FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY BETWEEN 8201 AND 8204 AND LINEITEMKEY > 1"));
            Assert.Equal("Y|N", Db.Text("SELECT POSTINGFLAG || '|' || PROCESSINGFLAG FROM BILLING.BILLRUN WHERE BILLRUNKEY = 8401"));
        }

        [Fact]
        public void CdrRefreshSetsBalancesOfPostedBillsAndOutputMarksBillsOutput()
        {
            Seed();
            Assert.True(Bill().IsSuccess);
            Db.Exec("UPDATE BILLING.BILL SET POSTEDFLAG = 'Y' WHERE BILLRUNKEY = 8401; " +
                    "UPDATE BILLING.BILLRUN SET REFRESHBALANCESFLAG = 'Y', OUTPUTTINGFLAG = 'Y' WHERE BILLRUNKEY = 8401");

            var result = Bill();

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal("60.00|Y", Db.Text("SELECT BALANCE || '|' || OUTPUTFLAG FROM BILLING.BILL WHERE BILLRUNKEY = 8401 AND ACCOUNTKEY = 8201"));
            Assert.Equal(3m, Db.Decimal("SELECT COUNT(*) FROM BILLING.BILL WHERE BILLRUNKEY = 8401 AND OUTPUTFLAG = 'Y'"));
            Assert.Equal("N|N", Db.Text("SELECT REFRESHBALANCESFLAG || '|' || OUTPUTTINGFLAG FROM BILLING.BILLRUN WHERE BILLRUNKEY = 8401"));
        }

        [Fact]
        public void MissingBillRunKeyIsAnError()
        {
            Db.Exec("DELETE FROM BILLING.BILLRUN WHERE BILLRUNKEY = 8499");

            var error = Assert.Throws<ResultException>(() => Jobs.Bill(Db.User(), 8499, 1, TextWriter.Null));

            Assert.Contains("8499", error.Result.Description);
        }
    }
}
