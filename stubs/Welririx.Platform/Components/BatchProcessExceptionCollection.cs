// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// The user exception codes of a bill type and process (CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION):
    /// each is raised when a transaction's amount is above its MAXAMOUNT.
    /// </summary>
    public class BatchProcessExceptionCollection : Component, IBatchProcessExceptionCollection
    {
        public BatchProcessExceptionCollection(IAccessUser user) : base(user)
        {
            Codes = new List<DataRow>();
        }

        public List<DataRow> Codes { get; private set; }

        public int Count { get { return Codes.Count; } }

        public Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime effectiveDate)
        {
            try
            {
                Codes = Query("SELECT * FROM CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION WHERE BILLTYPEKEY = @BillType AND PROCESSTYPE = @Process " +
                              "AND (EFFDATE IS NULL OR EFFDATE <= @OnDate) ORDER BY SEVERITYLEVEL, BATCHPROCESSEXCEPTIONKEY",
                    P("BillType", billTypeKey), P("Process", (int)processType), P("OnDate", effectiveDate)).Rows.Cast<DataRow>().ToList();
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "User exception codes not loaded", e);
            }
        }
    }
}
