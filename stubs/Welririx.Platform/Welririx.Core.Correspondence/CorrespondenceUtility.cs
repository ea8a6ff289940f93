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
    }
}
