/*
 * Checks the lock methods against TRACK_LOCK and TAVKABEL_LOCK rows seeded by Locked, where
 * lockstate_kod 0 marks an open lock. Each failure test also checks that no row changed, so a call
 * that fails on one track releases none of the others.
 */
extern alias lib;

using System;
using System.Data;
using System.Linq;
using lib::SQLVb6Connection;
using Xunit;

public class LockTests
{
    // open locks: tracks 1 and 2 and tavkabel 7 by alice, track 3 by bob
    private static TestDatabase Locked()
    {
        // The caller owns the returned database and disposes it with using.
        var db = new TestDatabase();
        db.Execute("INSERT INTO [dbo].[TRACK_LOCK] ([track_id], [user_name]) VALUES (1, 'alice'), (2, 'alice'), (3, 'bob')");
        db.Execute("INSERT INTO [dbo].[TAVKABEL_LOCK] ([tavkabel_id], [user_name]) VALUES (7, 'alice')");
        return db;
    }

    private static int[] States(TestDatabase db, string table)
    {
        // Ordering by id lines each position up with a seeded lock, in the order the rows were
        // inserted.
        return db.Query("SELECT [lockstate_kod] FROM [dbo].[" + table + "] ORDER BY [id]").Rows.Cast<DataRow>().Select(r => (int)r[0]).ToArray();
    }

    [Fact]
    public void HasLockedTracksTellsWhetherTheUserHoldsAnOpenLock()
    {
        using (TestDatabase db = Locked())
        {
            SylelinConnection connection = db.Connect();
            Assert.True(connection.HasLockedTracks("bob"));
            Assert.False(connection.HasLockedTracks("carol"));
        }
    }

    [Fact]
    public void UnlockUserClosesOnlyThatUsersTrackAndTavkabelLocks()
    {
        using (TestDatabase db = Locked())
        {
            // A fourth lock under the same name in capitals gets closed too, so the name is
            // matched without regard to case, and the other user's lock stays 0.
            db.Execute("INSERT INTO [dbo].[TRACK_LOCK] ([track_id], [user_name]) VALUES (4, 'ALICE')");
            db.Connect().UnlockUser("alice");

            Assert.Equal(new[] { 2, 2, 0, 2 }, States(db, "TRACK_LOCK"));
            Assert.Equal(new[] { 2 }, States(db, "TAVKABEL_LOCK"));
            Assert.Equal(0, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM [dbo].[TRACK_LOCK] WHERE [user_name] = 'alice' AND [unlock_time] IS NULL")));
        }
    }

    [Fact]
    public void UnlockTracksDismissesTheUsersLocks()
    {
        using (TestDatabase db = Locked())
        {
            db.Connect().UnlockTracks("1;2", "alice");

            Assert.Equal(new[] { (int)LockStates.UserDismiss, (int)LockStates.UserDismiss, 0 }, States(db, "TRACK_LOCK"));
        }
    }

    [Fact]
    public void UnlockTracksChangesNothingWhenATrackIsNotLockedOrHeldByAnother()
    {
        using (TestDatabase db = Locked())
        {
            SylelinConnection connection = db.Connect();

            // Track 4 has no lock at all and track 3 is held by another user, and either one makes
            // the whole call fail.
            Exception notLocked = Assert.ThrowsAny<Exception>(() => connection.UnlockTracks("1;4", "alice"));
            Exception another = Assert.ThrowsAny<Exception>(() => connection.UnlockTracks("2;3", "alice"));

            Assert.Contains("A nyomvonal nincs zárolva! Id: 4", notLocked.Message);
            Assert.Contains("Hiba! Más felhasználó (bob) zárolta a nyomvonalat.", another.Message);
            // Tracks 1 and 2 stay open even though they belong to the caller.
            Assert.Equal(new[] { 0, 0, 0 }, States(db, "TRACK_LOCK"));
        }
    }
}
