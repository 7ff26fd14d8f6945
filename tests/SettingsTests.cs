/*
 * Checks the smaller SylelinConnection members: connecting from the current folder, the daily log,
 * the delete password, the NameKey and DATA_TYPES readers, a test transaction and the group lookup
 * for a local account.
 */
extern alias lib;

using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using lib::SQLVb6Connection;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void ConnectByDefOpensTheTestDatabaseOfTheCurrentFolder()
    {
        using (var db = new TestDatabase())
        {
            // A row that only this database has proves the connection reached it.
            db.Execute("INSERT INTO [dbo].[SETTINGS] ([id], [value]) VALUES ('where', 'here')");
            string folder = Directory.GetCurrentDirectory();
            try
            {
                // ConnectByDef is expected to find the test database from the current directory,
                // and the finally block restores the process-wide directory so later tests are not
                // affected.
                Directory.SetCurrentDirectory(db.Folder);
                var connection = new SylelinConnection();
                connection.ConnectByDef();
                Assert.Equal("here", connection.GetSettingValue("where"));
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
            }
        }
    }

    [Fact]
    public void TestLogAppendsToTodaysLog()
    {
        string line = "log line " + Guid.NewGuid();
        // The line is unique, so the last line of today's log can only match this call, and it
        // must end with a tab followed by the text.
        new SylelinConnection().testLog(line);

        string log = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\LOG\log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
        Assert.EndsWith("\t" + line, File.ReadAllLines(log)[File.ReadAllLines(log).Length - 1]);
    }

    [Fact]
    public void CheckDeletePasswordNeedsTheRightPasswordOnItsDay()
    {
        using (var db = new TestDatabase())
        {
            // The stored hash is the lowercase hex of the MD5 of the UTF-8 password, without
            // dashes.
            string hash = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("titok"))).Replace("-", "").ToLowerInvariant();
            db.Execute("INSERT INTO [dbo].[SETTINGS] ([id], [value]) VALUES ('ItrDeletePasswordHash', @p0), ('ItrDeletePasswordValid', @p1)",
                hash, DateTime.Today.ToString("yyyy.MM.dd."));
            SylelinConnection connection = db.Connect();

            Assert.True(connection.CheckDeletePassword("titok"));
            Assert.False(connection.CheckDeletePassword("wrong"));

            // Moving the date to yesterday makes even the right password fail, so the check needs
            // today's date.
            db.Execute("UPDATE [dbo].[SETTINGS] SET [value] = @p0 WHERE [id] = 'ItrDeletePasswordValid'", DateTime.Today.AddDays(-1).ToString("yyyy.MM.dd."));
            Assert.False(connection.CheckDeletePassword("titok"));
        }
    }

    [Fact]
    public void NameKeyTableAndDataTypesGiveTheirRows()
    {
        using (var db = new TestDatabase())
        {
            db.Execute("INSERT INTO [dbo].[NameKey] VALUES ('Név', 'TRACKS', 'nev', 1), ('Megjegyzés', 'TRACKS', 'megj', 9)");
            db.Execute("INSERT INTO [dbo].[DATA_TYPES] ([id], [type_name]) VALUES (1, 'int'), (2, 'nvarchar')");
            SylelinConnection connection = db.Connect();

            NameKeyRow[] keys = connection.NameKeyTable();
            // DataTypes is static and needs no instance; the third column was not inserted, so it
            // reads as DBNull.
            DataTable types = SylelinConnection.DataTypes();

            Assert.Equal(2, keys.Length);
            Assert.Equal(new object[] { "Megjegyzés", "TRACKS", "megj", 9 }, new object[] { keys[1].description, keys[1].tablename, keys[1].colname, keys[1].colindex });
            Assert.Equal(new object[] { 2, "nvarchar", DBNull.Value }, types.Rows[1].ItemArray);
        }
    }

    [Fact]
    public void TestTransactionWritesATransactionOnTheOpenConnection()
    {
        using (var db = new TestDatabase())
        {
            SylelinConnection connection = db.Connect();
            // The transaction is written on an already open connection, so Open has to come first.
            connection.Open();

            connection.testTransaction("alice");

            DataRow row = db.Query("SELECT * FROM [dbo].[TRANSACTIONS]").Rows[0];
            Assert.Equal("alice", row["created_by"]);
            Assert.Equal("Teszt tranzakció", row["note"]);
        }
    }

    [Fact]
    public void MemberOfListsTheGroupsOfALocalAccount()
    {
        var connection = new SylelinConnection();
        // Groups come as a semicolon-terminated list, and an unknown account gives an empty
        // string.
        Assert.Contains("root;", connection.MemberOf("root"));
        Assert.Equal("", connection.MemberOf("no-such-account"));
    }
}
