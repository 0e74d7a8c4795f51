/*
 * Integration tests run Scheduler against the database and POS service named in the service's own
 * App.config. The Sql helper runs one statement with its values bound as @p0, @p1 and so on, and
 * returns the first column of the first row. The tests delete and rewrite scheduler_settings and
 * members.
 */
using CLUBSCHEDULER.Core;
using Npgsql;
using System;
using System.Configuration;
using System.Net;
using Xunit;

namespace CLUBSCHEDULER.Tests
{
    // Needs the database and POS stand-in that App.config names: tests/run starts both.
    public class SchedulerTests
    {
        /// <summary>
        /// The tests open the config file of the DataSynchService assembly, so they use the same
        /// keys the service reads.
        /// </summary>
        private static KeyValueConfigurationCollection FobjSettings = ConfigurationManager.OpenExeConfiguration(typeof(CLUBSCHEDULER.DataSynchService.DataSynchService).Assembly.Location).AppSettings.Settings;
        private static string FsConnectionString = FobjSettings["ConnectionString"].Value;

        private static object Sql(string sSql, params object[] objValues)
        {
            using (NpgsqlConnection objConnection = new NpgsqlConnection(FsConnectionString))
            {
                objConnection.Open();
                NpgsqlCommand objCommand = new NpgsqlCommand(sSql, objConnection);
                for (int i = 0; i < objValues.Length; i++)
                    objCommand.Parameters.AddWithValue("p" + i, objValues[i]);
                // Statements that return no rows, such as DELETE, give null here.
                return objCommand.ExecuteScalar();
            }
        }

        [Fact]
        public void FetchServiceFrequencyReadsStoredInterval()
        {
            Scheduler objCore = new Scheduler();
            string sSettingXml = "";
            // With the table empty, ExecuteScalar returns null and the "No settings" branch is
            // taken.
            Sql("DELETE FROM scheduler_settings");
            Assert.False(objCore.FetchServiceFrequency(FsConnectionString, ref sSettingXml));
            Assert.Contains("No settings", sSettingXml);

            Sql("INSERT INTO scheduler_settings VALUES (@p0)", "<Settings />");
            Assert.False(objCore.FetchServiceFrequency(FsConnectionString, ref sSettingXml));
            Assert.Contains("No DATA_SYNC_FREQUENCY", sSettingXml);

            // The test uses UPDATE rather than a second INSERT so that exactly one settings row
            // exists.
            Sql("UPDATE scheduler_settings SET setting_xml = @p0", "<Settings><DATA_SYNC_FREQUENCY>7</DATA_SYNC_FREQUENCY></Settings>");
            Assert.True(objCore.FetchServiceFrequency(FsConnectionString, ref sSettingXml));
            Assert.Equal(7, objCore.DATA_SYNC_FREQUENCY);
        }

        [Fact]
        public void doLogWritesDatabaseRow()
        {
            // The GUID makes the message unique, so the lookup finds only the row written by this
            // call, even if earlier runs left rows behind.
            string sMessage = "Logged " + Guid.NewGuid();
            new Scheduler().doLog(FsConnectionString, (int)LogType.DATABASE, sMessage, true, "", "");
            Assert.Equal(true, Sql("SELECT is_error FROM service_log WHERE message = @p0", sMessage));
        }

        [Fact]
        public void SynchPOSDataCreatesMissingAccounts()
        {
            Scheduler objCore = new Scheduler();
            string sServiceURL = FobjSettings["WSToucheServiceURL"].Value;
            // This query returns the account IDs in member_id order, with '' for NULL; right after
            // the insert below it gives ",,OWN".
            string sAccounts = "SELECT string_agg(coalesce(pos_account_id, ''), ',' ORDER BY member_id) FROM members";
            Sql("DELETE FROM members");
            Sql("INSERT INTO members (member_name, pos_account_id) VALUES (@p0, NULL), (@p1, NULL), (@p2, @p3)", "Ann", "Bob", "Cy", "OWN");

            Assert.Throws<WebException>(() => objCore.SynchPOSData(FsConnectionString, "wrong-key", "MEMBER", sServiceURL));
            Assert.Equal(",,OWN", Sql(sAccounts));

            objCore.SynchPOSData(FsConnectionString, FobjSettings["WSApplicationKey"].Value, "MEMBER", sServiceURL);
            string[] sIDs = ((string)Sql(sAccounts)).Split(',');
            Assert.DoesNotContain("", sIDs);
            Assert.NotEqual(sIDs[0], sIDs[1]);
            Assert.Equal("OWN", sIDs[2]);

            // No member still lacks an account, so no request is sent, the wrong key causes no
            // exception, and the IDs are unchanged.
            objCore.SynchPOSData(FsConnectionString, "wrong-key", "MEMBER", sServiceURL);
            Assert.Equal(string.Join(",", sIDs), Sql(sAccounts));
        }
    }
}
