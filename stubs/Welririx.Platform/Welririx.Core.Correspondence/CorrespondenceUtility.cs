// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.IO;
using System.Xml.Serialization;
using Welririx.Core.Data;
using Welririx.Core.Security;

namespace Welririx.Core.Correspondence
{
    /// <summary>
    /// Schedules correspondence. The stand-in's correspondence for bills (moniker
    /// Welririx.Billing.Bill, keyed by bill run) is their output: the run's bills are marked output.
    /// </summary>
    public static class CorrespondenceUtility
    {
        public static Result SerializeParameterListObjectToXML(CorrespondenceReportParameters parameters, out string xml)
        {
            var serializer = new XmlSerializer(typeof(CorrespondenceReportParameters));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, parameters);
                xml = writer.ToString();
            }
            return Result.Success;
        }

        public static Result ScheduleCorrespondence(int correspondenceProcessSetup, string parameterListXml)
        {
            CorrespondenceReportParameters parameters;
            using (var reader = new StringReader(parameterListXml))
                parameters = (CorrespondenceReportParameters)new XmlSerializer(typeof(CorrespondenceReportParameters)).Deserialize(reader);
            if (parameters.CallerPrimaryBusinessObjectMoniker != "Welririx.Billing.Bill")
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
