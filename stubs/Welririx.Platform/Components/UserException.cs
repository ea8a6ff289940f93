// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Globalization;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;

namespace Welririx.Platform.Components
{
    /// <summary>Evaluates a transaction against user exception codes: the most severe code it exceeds is raised.</summary>
    public class UserException : Component, IUserException
    {
        public UserException(IAccessUser user) : base(user)
        {
        }

        public UserExceptionProcessType CurrentProcessType { get; set; }
        public bool IsEvaluatedException { get; private set; }
        public UserExceptionSeverityLevel IsEvaluatedSeverityLevel { get; private set; }
        public int CurrentBatchProcessException { get; private set; }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptionCodes, IAccount account, IAccountTransaction transaction)
        {
            var codes = exceptionCodes as BatchProcessExceptionCollection;
            var raised = codes == null ? null : codes.Codes.FirstOrDefault(c => transaction.Amount > Converter.ConvertToDecimal(c["MAXAMOUNT"]));
            IsEvaluatedException = raised != null;
            IsEvaluatedSeverityLevel = raised == null ? UserExceptionSeverityLevel.None : (UserExceptionSeverityLevel)Converter.CastToInt(raised["SEVERITYLEVEL"]);
            CurrentBatchProcessException = raised == null ? 0 : Converter.CastToInt(raised["BATCHPROCESSEXCEPTIONKEY"]);
            return Result.Success;
        }

        public string GetPopulatedExceptionInsertQuery(int batchProcessException, int runKey, int accountKey)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "INSERT INTO CORE_BATCHPROCESSING.USEREXCEPTION (ACCOUNTKEY, RUNKEY, PROCESSTYPE, BATCHPROCESSEXCEPTIONKEY, SEVERITY, DESCRIPTION, ADDBY, ADDDTTM) " +
                "SELECT {0}, {1}, {2}, BATCHPROCESSEXCEPTIONKEY, SEVERITYLEVEL, DESCRIPTION, USER(), SYSDATE FROM CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION WHERE BATCHPROCESSEXCEPTIONKEY = {3}",
                accountKey, runKey, (int)CurrentProcessType, batchProcessException);
        }
    }
}
