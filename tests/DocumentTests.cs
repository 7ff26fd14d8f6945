/*
 * Checks storing documents in DOCUMENTS, linking them to features, finding stored content by its
 * MD5 hash and writing it back to disk. Each test builds its files in the database's own folder,
 * so they are removed along with it.
 */
extern alias lib;

using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using lib::SQLVb6Connection;
using Xunit;

public class DocumentTests
{
    /// <summary>
    /// File.WriteAllText writes UTF-8 without a byte order mark by default, so the stored bytes
    /// equal Encoding.UTF8 of the text; this method's name hides System.IO.File, hence the full
    /// name inside.
    /// </summary>
    private static string File(TestDatabase db, string name, string content)
    {
        string path = Path.Combine(db.Folder, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    private static int Count(TestDatabase db, string table)
    {
        // The table name is joined into the SQL text, so it takes only names given by these tests.
        return Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM [dbo].[" + table + "]"));
    }

    [Fact]
    public void UploadDocToSqlStoresTheFileUnderItsNameOrAlias()
    {
        using (var db = new TestDatabase())
        {
            string path = File(db, "a.txt", "hello world");
            SylelinConnection connection = db.Connect();

            // An empty alias keeps the file's own name, while a non-empty one replaces it, as the
            // second upload shows.
            int id = connection.UploadDocToSql(path, "", 3, "note", "alice");
            int aliased = connection.UploadDocToSql(path, "plan.txt", 3, "note", "alice");

            DataRow row = db.Query("SELECT * FROM [dbo].[DOCUMENTS] WHERE [id] = @p0", id).Rows[0];
            Assert.Equal(Encoding.UTF8.GetBytes("hello world"), row["document"]);
            // The hash column holds the 16-byte MD5 of the content, and doc_size holds its length:
            // 11 bytes for hello world.
            Assert.Equal(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("hello world")), row["hash"]);
            Assert.Equal(11, Convert.ToInt32(row["doc_size"]));
            Assert.Equal("a.txt", row["doc_name"]);
            Assert.Equal("plan.txt", db.Scalar("SELECT [doc_name] FROM [dbo].[DOCUMENTS] WHERE [id] = @p0", aliased));
            // The created column holds the id of the transaction written with the upload, which
            // records the user and a note starting with the file name.
            DataRow transaction = db.Query("SELECT * FROM [dbo].[TRANSACTIONS] WHERE [id] = @p0", row["created"]).Rows[0];
            Assert.Equal("alice", transaction["created_by"]);
            Assert.StartsWith("a.txt file has uploaded.", (string)transaction["note"]);
        }
    }

    [Fact]
    public void UploadDocToSqlOfAMissingFileWritesNothing()
    {
        using (var db = new TestDatabase())
        {
            // A missing file must fail before anything is written, leaving both tables empty.
            Exception error = Assert.ThrowsAny<Exception>(() => db.Connect().UploadDocToSql(Path.Combine(db.Folder, "none.txt"), "", 1, "", "alice"));

            Assert.Equal("File not found.", error.Message);
            Assert.Equal(0, Count(db, "DOCUMENTS"));
            Assert.Equal(0, Count(db, "TRANSACTIONS"));
        }
    }

    [Fact]
    public void NewDocToSqlLinksTheDocumentToEachFeatureInOneTransaction()
    {
        using (var db = new TestDatabase())
        {
            string path = File(db, "b.pdf", "plan");

            // The feature table list and the id list pair up by position: table 1 with id 10, then
            // table 1 with id 11.
            db.Connect().NewDocToSql(path, "", 2, "plan", "1;1", "10;11", "bob", "linked");

            DataTable links = db.Query("SELECT [feature_table], [feature_id], [doc_id], [created] FROM [dbo].[DOCUMENTS_GFEATURES] ORDER BY [feature_id]");
            Assert.Equal(2, links.Rows.Count);
            // Both links point at document 1 and share transaction 1, so one transaction covers
            // the document and all its links.
            Assert.Equal(new object[] { 1, 10, 1, 1 }, links.Rows[0].ItemArray);
            Assert.Equal(new object[] { 1, 11, 1, 1 }, links.Rows[1].ItemArray);
            Assert.Equal(1, db.Scalar("SELECT [created] FROM [dbo].[DOCUMENTS] WHERE [id] = 1"));
            Assert.EndsWith("linked", (string)db.Scalar("SELECT [note] FROM [dbo].[TRANSACTIONS] WHERE [id] = 1"));
        }
    }

    [Fact]
    public void NewDocToSqlWithListsOfDifferentLengthsWritesNothing()
    {
        using (var db = new TestDatabase())
        {
            string path = File(db, "b.pdf", "plan");

            Exception error = Assert.ThrowsAny<Exception>(() => db.Connect().NewDocToSql(path, "", 2, "plan", "1;1", "10", "bob", "bad"));

            // Two tables against one id is refused with a message giving both counts, and nothing
            // is written.
            Assert.StartsWith("Nem azonos tömbméret (featureTables = 2 <> featureIds = 1", error.Message);
            Assert.Equal(0, Count(db, "DOCUMENTS"));
            Assert.Equal(0, Count(db, "DOCUMENTS_GFEATURES"));
        }
    }

    [Fact]
    public void StoredContentIsFoundByItsBytesWhateverTheFileName()
    {
        using (var db = new TestDatabase())
        {
            SylelinConnection connection = db.Connect();
            int id = connection.UploadDocToSql(File(db, "a.txt", "hello world"), "", 3, "greeting", "alice");
            string copy = File(db, "copy.txt", "hello world");
            string other = File(db, "other.txt", "hello there");

            // Matching uses the MD5 of the file's bytes, so a copy under another name finds the
            // stored id and different content gives -1.
            Assert.Equal(id, connection.GetExistingDocsId(copy));
            Assert.Equal(-1, connection.GetExistingDocId(other));
            // The data string joins the id, the document type and the note with tabs, and it is
            // empty when no stored content matches.
            Assert.Equal(id + "\t3\tgreeting", connection.GetExistingDocData(copy));
            Assert.Equal("", connection.GetExistingDocData(other));
            // A missing file throws instead of giving -1.
            Assert.ThrowsAny<Exception>(() => connection.GetExistingDocsId(Path.Combine(db.Folder, "none.txt")));
            Assert.Equal(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("hello world")), connection.GetFileHash(copy));
        }
    }

    [Fact]
    public void LoadDocFromSqlWritesTheStoredBytesUnderTheStoredOrGivenName()
    {
        using (var db = new TestDatabase())
        {
            SylelinConnection connection = db.Connect();
            string path = File(db, "a.txt", "hello world");
            int id = connection.UploadDocToSql(path, "", 3, "", "alice");
            // The target ends in a slash and is joined by concatenation; the out folder does not
            // exist before the call, so writing the files depends on the call creating it.
            string target = Path.Combine(db.Folder, "out") + "/";

            // An empty name writes the file under the stored doc_name, while a given name is used
            // in its place.
            connection.LoadDocFromSql(id, "", target);
            connection.LoadDocFromSql(id, "renamed.txt", target);

            Assert.Equal(System.IO.File.ReadAllBytes(path), System.IO.File.ReadAllBytes(target + "a.txt"));
            Assert.Equal(System.IO.File.ReadAllBytes(path), System.IO.File.ReadAllBytes(target + "renamed.txt"));
        }
    }
}
