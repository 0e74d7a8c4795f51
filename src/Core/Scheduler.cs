/*
 * Writes service log entries either to the Windows event log or to a service_log table, reads the
 * sync interval from a stored settings XML row, and gives each member without a POS account one by
 * posting an XML record to a web service and saving the returned ID. Each method opens its own
 * PostgreSQL connection from the string it is given, so no connection is shared between calls. The
 * only state kept between calls is DATA_SYNC_FREQUENCY, which FetchServiceFrequency changes only
 * when it returns true.
 */
using Npgsql;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Xml.Linq;

namespace CLUBSCHEDULER.Core
{
    /// <summary>
    /// doLog compares its int argument with these values cast to int, and any number other than
    /// WINDOWS (0) takes the database path.
    /// </summary>
    public enum LogType { WINDOWS, DATABASE }

    /// <summary>
    /// Settings, logging and POS sync for the data sync service.
    /// </summary>
    public class Scheduler
    {
        // Sync interval in minutes from the last settings read.
        public int DATA_SYNC_FREQUENCY;

        public void doLog(string sConnectionString, int iLogType, string sMessage, bool bIsError, string sSource, string sDetail)
        {
            if (iLogType == (int)LogType.WINDOWS)
            {
                // On this path the connection string, sSource and sDetail are not used, and the
                // event source name is fixed.
                EventLog.WriteEntry("Web Club++ Data Synch Service", sMessage, bIsError ? EventLogEntryType.Error : EventLogEntryType.Information);
                return;
            }
            using (NpgsqlConnection objConnection = new NpgsqlConnection(sConnectionString))
            {
                objConnection.Open();
                // The values are bound as parameters, so message text is never spliced into the
                // SQL.
                NpgsqlCommand objCommand = new NpgsqlCommand("INSERT INTO service_log (is_error, message, source, detail) VALUES (@is_error, @message, @source, @detail)", objConnection);
                objCommand.Parameters.AddWithValue("is_error", bIsError);
                objCommand.Parameters.AddWithValue("message", sMessage);
                objCommand.Parameters.AddWithValue("source", sSource);
                objCommand.Parameters.AddWithValue("detail", sDetail);
                objCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the stored settings XML and its DATA_SYNC_FREQUENCY; on false sSettingXml holds the reason.
        /// </summary>
        public bool FetchServiceFrequency(string sConnectionString, ref string sSettingXml)
        {
            using (NpgsqlConnection objConnection = new NpgsqlConnection(sConnectionString))
            {
                objConnection.Open();
                // ExecuteScalar gives null when the table has no row, which is the case the check
                // below catches; LIMIT 1 without ORDER BY reads whichever row PostgreSQL returns
                // first.
                sSettingXml = (string)new NpgsqlCommand("SELECT setting_xml FROM scheduler_settings LIMIT 1", objConnection).ExecuteScalar();
            }
            if (sSettingXml == null)
            {
                // sSettingXml is reused to carry the failure message back to the caller.
                sSettingXml = "No settings stored.";
                return false;
            }
            // The explicit int? conversion of XElement gives null when the element is absent, for
            // example with "<Settings />", and gives 7 for
            // "<DATA_SYNC_FREQUENCY>7</DATA_SYNC_FREQUENCY>"; malformed XML or non-integer text
            // throws instead of returning false.
            int? iFrequency = (int?)XElement.Parse(sSettingXml).Element("DATA_SYNC_FREQUENCY");
            if (iFrequency == null)
            {
                sSettingXml = "No DATA_SYNC_FREQUENCY stored.";
                return false;
            }
            // Both false returns leave any earlier value in place.
            DATA_SYNC_FREQUENCY = iFrequency.Value;
            return true;
        }

        /// <summary>
        /// Creates a POS account for each member that has none and stores its ID.
        /// </summary>
        public void SynchPOSData(string sConnectionString, string sApplicationKey, string sDiscountTemplateSourceID, string sServiceURL)
        {
            using (NpgsqlConnection objConnection = new NpgsqlConnection(sConnectionString))
            using (WebClient objClient = new WebClient())
            {
                objConnection.Open();
                DataTable objMembers = new DataTable();
                // The adapter reads every pending member before the loop starts, so its reader is
                // closed before the UPDATE commands run on the same connection; only rows whose
                // pos_account_id is NULL are picked.
                new NpgsqlDataAdapter("SELECT member_id, member_name FROM members WHERE pos_account_id IS NULL ORDER BY member_id", objConnection).Fill(objMembers);
                foreach (DataRow objMember in objMembers.Rows)
                {
                    XElement objAccount = new XElement("Account",
                        new XElement("ApplicationKey", sApplicationKey),
                        new XElement("DiscountTemplateSourceID", sDiscountTemplateSourceID),
                        new XElement("MemberID", objMember[0]),
                        new XElement("Name", objMember[1]));
                    NpgsqlCommand objCommand = new NpgsqlCommand("UPDATE members SET pos_account_id = @pos_account_id WHERE member_id = @member_id", objConnection);
                    // UploadString sends a POST and returns the response body, which is stored
                    // verbatim as the account ID. A non-success status throws WebException and
                    // ends the loop. Earlier updates stay committed because no transaction is
                    // open, and members not yet reached keep NULL for the next call.
                    objCommand.Parameters.AddWithValue("pos_account_id", objClient.UploadString(sServiceURL, objAccount.ToString()));
                    objCommand.Parameters.AddWithValue("member_id", objMember[0]);
                    objCommand.ExecuteNonQuery();
                }
            }
        }
    }
}
