// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// The user exception codes of a process in force on a date: those of the bill type and those
    /// of every bill type (key 1).
    /// </summary>
    public class BatchProcessExceptionCollection : Component, IBatchProcessExceptionCollection
    {
        private readonly List<IBatchProcessException> _exceptions = new List<IBatchProcessException>();

        public BatchProcessExceptionCollection(IAccessUser user) : base(user)
        {
        }

        public int Count { get { return _exceptions.Count; } }

        public Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime asOf)
        {
            return LoadUserExceptionCodesForProcess(billTypeKey, processType, asOf, null);
        }

        /// <summary>The codes in force; with severity levels given, only those of these levels.</summary>
        public Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime asOf, UserExceptionSeverityLevel[] severityLevels)
        {
            _exceptions.Clear();
            try
            {
                var rows = Query("SELECT BATCHPROCESSEXCEPTIONKEY, CODE, DESCRIPTION, SEVERITYLEVEL, MAXAMOUNT FROM CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION " +
                    "WHERE PROCESSTYPE = @Type AND BILLTYPEKEY IN (1, @BillType) AND (EFFDATE IS NULL OR EFFDATE <= @AsOf) AND (EXPDATE IS NULL OR EXPDATE > @AsOf) " +
                    "ORDER BY BATCHPROCESSEXCEPTIONKEY", P("Type", (int)processType), P("BillType", billTypeKey), P("AsOf", asOf));
                foreach (DataRow row in rows.Rows)
                {
                    var level = (UserExceptionSeverityLevel)Converter.CastToInt(row["SEVERITYLEVEL"]);
                    if (severityLevels != null && !severityLevels.Contains(level))
                        continue;
                    _exceptions.Add(new BatchProcessException(Converter.CastToInt(row["BATCHPROCESSEXCEPTIONKEY"]), Converter.CastToString(row["CODE"]),
                        Converter.CastToString(row["DESCRIPTION"]), level)
                    {
                        MaxAmount = row["MAXAMOUNT"] == DBNull.Value ? (decimal?)null : Converter.ConvertToDecimal(row["MAXAMOUNT"])
                    });
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "User exception codes not loaded", e);
            }
        }

        public IEnumerator<IBatchProcessException> GetEnumerator()
        {
            return _exceptions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
