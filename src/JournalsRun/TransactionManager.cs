using System;
using System.Data;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Billing.BillingCommon;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun {
  /// <summary>
  /// Pages through pending account transactions first and deposit transactions after them, handing
  /// out one batch per call. Shared by concurrent callers.
  /// </summary>
  public class TransactionManager {
    private readonly object _sync = new object();

    private JournalRunPhaseStatus _phaseStatus;
    private StaticFreeformPager _depTranPager;
    private StaticFreeformPager _acctTranPager;

    /// <summary>
    /// Current phase of the transaction retrieval.
    /// </summary>
    public JournalRunPhaseStatus PhaseStatus {
      get { return _phaseStatus; }
    }

    /// <summary>
    /// Fetch a batch of transactions from account transactions first and then to deposit transaction
    /// </summary>
    /// <param name="journalRun"></param>
    /// <returns>datatable if has transaction retrieved, NULL when all transactions processed</returns>
    public DataTable GetNextTransactionBatch(IJournalRun journalRun) {

      int batchSize = journalRun.CommitNumber;

      // The lock keeps phase changes and pager advances atomic, so two workers never get the same
      // page.
      lock (_sync) {

        switch (_phaseStatus) {
          case JournalRunPhaseStatus.JournalRunProcessingAT:
            var acctTran = GetAccountTransactions(batchSize);
            // An empty account page moves to the deposit phase in the same call, so a caller never
            // gets an empty table while deposits are still waiting.
            if (acctTran == null || acctTran.Rows.Count == 0) {
              _phaseStatus = JournalRunPhaseStatus.JournalRunProcessingDT;
              return GetDepositTransactions(batchSize);
            }
            else {
              return acctTran;
            }

          case JournalRunPhaseStatus.JournalRunProcessingDT:
            var depTran = GetDepositTransactions(batchSize);
            if (depTran == null || depTran.Rows.Count == 0) {
              // A null return is the only end signal; after this every call returns null.
              _phaseStatus = JournalRunPhaseStatus.NoMoreTransactions;
              return null;
            }
            else {
              return depTran;
            }

          default:
            return null;
        }
      }
    }

    private DataTable GetAccountTransactions(int batchSize) {

      if (_acctTranPager == null)
        _acctTranPager = CreatePagerForAccountTran(batchSize);

      // The phase changes as soon as a page reports no next page, and the copy is still returned,
      // so the last partial page is not lost.
      if (_acctTranPager.PageNext() == false)
        _phaseStatus = JournalRunPhaseStatus.JournalRunProcessingDT;

      // A copy is returned because the pager reuses its DataTable on the next page, and callers
      // work on their batch outside the lock.
      return _acctTranPager.DataTable.Copy();
    }

    private DataTable GetDepositTransactions(int batchSize) {

      if (_depTranPager == null)
        _depTranPager = CreatePagerForDepTran(batchSize);

      if (_depTranPager.PageNext() == false)
        _phaseStatus = JournalRunPhaseStatus.NoMoreTransactions;

      return _depTranPager.DataTable.Copy();
    }

    /// <summary>
    /// A pager for AccountTransaction that knows primary keys (TransactionNumber).
    /// <remarks>
    /// Developers should change seed to suite to appropriate account transaction filter
    /// </remarks>
    /// </summary>
    /// <returns>configured pager for account transaction</returns>
    private static StaticFreeformPager CreatePagerForAccountTran(int batchSize) {

      // Keyset paging: each page takes rows with TRANNO above the last key seen, ordered by
      // TRANNO, so results stay stable even while rows change.
      var pager = PagerFactory.CreateStaticFreeformPagerFor<IAccountTransaction>(
        "SELECT 'A' AS ORIGIN, AT.TRANNO AS TRANSACTIONNUMBER, AT.TRANDATE AS TRANSACTIONDATETIME, AT.TRANBY AS TRANSACTIONBY, AT.TRANAMT AS TRANSACTIONAMOUNT, AT.TRANSACTIONDESIGNATOR, AT.TRANSACTIONTYPE ",
        "FROM BILLING.ACCTTRAN AT ",
        "AT.TRANNO > @p_PrimaryKey AND UPPER(NEEDSJOURNAL) IS NOT NULL",
        "ORDER BY AT.TRANNO");

      // The key parameter is Int32, so transaction numbers must fit in 32 bits even though the
      // journal stores them as Int64.
      pager.Params.Add(new DBParameter(pager.PrimaryKeyParameterName, System.Data.DbType.Int32));
      pager.MaxRecords = batchSize;
      pager.ResultPrimaryKeyColumn = "TRANSACTIONNUMBER";
      
      return pager;
    }

    /// <summary>
    /// A pager for DepositTransaction that knows primary keys (DepositTransactionNumber)
    /// <remarks>
    /// Developers should change seed to suite to appropriate deposit transaction filter
    /// </remarks>
    /// </summary>
    /// <returns>configured pager for deposit transaction</returns>
    private static StaticFreeformPager CreatePagerForDepTran(int batchSize) {

      var pager = PagerFactory.CreateStaticFreeformPagerFor<IDepositTransaction>(
        "SELECT 'D' AS ORIGIN, DT.DEPTRANNO AS TRANSACTIONNUMBER, DT.TRANDTTM AS TRANSACTIONDATETIME, DT.TRANBY AS TRANSACTIONBY, DT.TRANAMT AS TRANSACTIONAMOUNT, DT.TRANSACTIONDESIGNATOR, DT.TRANSACTIONTYPE ",
        "FROM BILLING.DEPTRAN DT ",
        "DT.DEPTRANNO > @p_PrimaryKey AND UPPER(NEEDSJOURNAL) IS NOT NULL",
        "ORDER BY DT.DEPTRANNO");
      pager.Params.Add(new DBParameter(pager.PrimaryKeyParameterName, System.Data.DbType.Int32));
      pager.MaxRecords = batchSize;
      pager.ResultPrimaryKeyColumn = "TRANSACTIONNUMBER";

      return pager;
    }


  }
}
