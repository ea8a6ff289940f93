// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>
    /// The user-defined exception rules of a process and bill type in effect on a date, at the
    /// given severity levels (CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION).
    /// </summary>
    public class BatchProcessExceptionCollection : IBatchProcessExceptionCollection
    {
        private readonly List<IBatchProcessException> _exceptions = new List<IBatchProcessException>();
        private readonly IAccessUser _user;

        public BatchProcessExceptionCollection(IAccessUser user)
        {
            _user = user;
        }

        public int Count { get { return _exceptions.Count; } }

        public Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime effectiveDate, UserExceptionSeverityLevel[] severityLevels)
        {
            _exceptions.Clear();
            if (severityLevels == null || severityLevels.Length == 0)
                return Result.Success;
            var parameters = new List<DBParameter>
            {
                new DBParameter("BillTypeKey", billTypeKey),
                new DBParameter("ProcessType", (int)processType),
                new DBParameter("EffectiveDate", effectiveDate)
            };
            var levels = severityLevels.Select((level, i) => { parameters.Add(new DBParameter("Level" + i, (int)level)); return "@Level" + i; });
            try
            {
                var rows = _user.GetProvider().Query(
                    "SELECT BATCHPROCESSEXCEPTIONKEY, SEVERITYLEVEL FROM CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION " +
                    "WHERE BILLTYPEKEY = @BillTypeKey AND PROCESSTYPE = @ProcessType AND SEVERITYLEVEL IN (" + string.Join(", ", levels) + ") " +
                    "AND EFFDATE <= @EffectiveDate AND (EXPDATE >= @EffectiveDate OR EXPDATE IS NULL)", parameters);
                foreach (DataRow row in rows.Rows)
                    _exceptions.Add(new BatchProcessException
                    {
                        BatchProcessExceptionKey = Converter.CastToInt(row["BATCHPROCESSEXCEPTIONKEY"]),
                        SeverityLevel = (UserExceptionSeverityLevel)Converter.CastToInt(row["SEVERITYLEVEL"])
                    });
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "User exception codes could not be loaded", e);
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
