// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.IO;
using System.Xml.Serialization;
using Welririx.Core.Data;
using Welririx.Core.Security;

namespace Welririx.Core.Correspondence
{
    /// <summary>
    /// Schedules correspondence: the parameters are serialised to XML and stored with the setup
    /// as a scheduled item (CORE_CORRESPONDENCE.SCHEDULEDCORRESPONDENCE) for the output server.
    /// The correspondence for a bill run (moniker Welririx.Billing.BillRun, keyed by bill run) is
    /// its bills' output: the run's bills are marked output.
    /// </summary>
    public static class CorrespondenceUtility
    {
        public static Result SerializeParameterListObjectToXML(CorrespondenceReportParameters parameters, out string xml)
        {
            xml = null;
            try
            {
                using (var writer = new StringWriter())
                {
                    new XmlSerializer(typeof(CorrespondenceReportParameters)).Serialize(writer, parameters);
                    xml = writer.ToString();
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(null, 1, ResultSeverity.Error, "Serialising the correspondence parameters", e);
            }
        }

        public static Result ScheduleCorrespondence(ICorrespondenceProcessSetup setup, string parameterXml)
        {
            try
            {
                var user = ((Business.IComponent)setup).UserInfo ?? UserSecurityService.CurrentUser;
                user.GetProvider().Execute(
                    "INSERT INTO CORE_CORRESPONDENCE.SCHEDULEDCORRESPONDENCE (CORRPROCESSSETUPKEY, PARAMETERS, ADDBY, ADDDTTM) VALUES (@SetupKey, @Parameters, @AddBy, @AddDateTime)",
                    new[] { new DBParameter("SetupKey", setup.CorrespondenceProcessSetupKey), new DBParameter("Parameters", parameterXml),
                            new DBParameter("AddBy", user.UserName), new DBParameter("AddDateTime", DateTime.Now) });
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(null, 1, ResultSeverity.Error, "Scheduling correspondence " + setup.CorrespondenceProcessSetupKey, e);
            }
        }

        public static Result ScheduleCorrespondence(int correspondenceProcessSetup, string parameterListXml)
        {
            CorrespondenceReportParameters parameters;
            using (var reader = new StringReader(parameterListXml))
                parameters = (CorrespondenceReportParameters)new XmlSerializer(typeof(CorrespondenceReportParameters)).Deserialize(reader);
            if (parameters.CallerPrimaryBusinessObjectMoniker != "Welririx.Billing.BillRun")
                return new Result(typeof(CorrespondenceUtility), 1, ResultSeverity.Error, "No correspondence for " + parameters.CallerPrimaryBusinessObjectMoniker);
            try
            {
                int rows = UserSecurityService.CurrentUser.GetProvider().Execute(
                    "UPDATE BILLING.BILL SET OUTPUTFLAG = 'Y', OUTPUTDTTM = SYSDATE, CORRESPONDENCEPROCESSSETUP = @Setup WHERE BILLRUNKEY = @BillRunKey",
                    new[] { new DBParameter("Setup", correspondenceProcessSetup), new DBParameter("BillRunKey", parameters.CallerPrimaryBusinessObjectPrimaryKey) });
                return rows > 0 ? Result.Success : new Result(typeof(CorrespondenceUtility), 0, ResultSeverity.NoDataFound, "No bills to output");
            }
            catch (Exception e)
            {
                return new Result(typeof(CorrespondenceUtility), 1, ResultSeverity.Error, "Scheduling correspondence failed", e);
            }
        }
    }
}
