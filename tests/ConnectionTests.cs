/*
 * Checks how SylelinConnection stores connection details, opens and closes against the test
 * database, writes the daily log and reads SETTINGS values.
 */
extern alias lib;

using System;
using System.IO;
using lib::SQLVb6Connection;
using Xunit;

public class ConnectionTests
{
    private static string TodaysLog()
    {
        // Today's log sits in the user's documents under TTR\LOG and is named by the date as
        // yyyyMMdd.
        return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\LOG\log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
    }

    [Fact]
    public void ConnectOpensAndClosesTheDatabaseAndLogsNoPassword()
    {
        using (var db = new TestDatabase())
        {
            var connection = new SylelinConnection();
            // A unique user name keeps this run's log line apart from earlier lines in the same
            // day's log.
            string user = "user-" + Guid.NewGuid().ToString("N");
            connection.Connect(db.ConnectionString + ";User ID=sa;Password=secret", user);

            // Connect only stores the details, and the state stays closed until Open.
            Assert.False(connection.ConState());
            connection.Open();
            Assert.True(connection.ConState());
            connection.Close();
            Assert.False(connection.ConState());

            string log = File.ReadAllText(TodaysLog());
            // The logged connection string must show the password masked.
            Assert.Contains("Password=*****", log);
            Assert.DoesNotContain("Password=secret", log);
            Assert.Contains("Connect:\t1 " + user, log);
        }
    }

    [Fact]
    public void OpenFailsForADatabaseThatDoesNotExist()
    {
        using (var db = new TestDatabase())
        {
            var connection = new SylelinConnection();
            // Only the database name changes, so the server is still reached and the error has to
            // name the missing database.
            connection.Connect(db.ConnectionString.Replace("TTR_TEST", "NO_SUCH_DB"), "alice");

            Exception error = Assert.ThrowsAny<Exception>(() => connection.Open());
            Assert.Contains("NO_SUCH_DB", error.Message);
            Assert.False(connection.ConState());
        }
    }

    [Fact]
    public void GetSettingValueGivesTheStoredValueAndEmptyForAnUnknownName()
    {
        using (var db = new TestDatabase())
        {
            db.Execute("INSERT INTO [dbo].[SETTINGS] ([id], [value]) VALUES (@p0, @p1)", "ServerAlapterkepFolder", "/srv/maps");
            SylelinConnection connection = db.Connect();

            Assert.Equal("/srv/maps", connection.GetSettingValue("ServerAlapterkepFolder"));
            // An unknown name gives an empty string, not null.
            Assert.Equal("", connection.GetSettingValue("NoSuchSetting"));
        }
    }
}
