/*
 * Checks the protected session file end to end: a saved login must come back with its e-mail
 * trimmed, must not hold the access token as plain text, and must vanish with its remembered
 * e-mail when cleared. Blank input is refused, and an unreadable file is deleted on load. xUnit
 * builds a new instance per test, so each test gets its own _dir, and Dispose releases it
 * afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace QuaroNia.Tests
{
    public class ProtectedSessionStoreTests : IDisposable
    {
        private readonly TestDataDir _dir = new TestDataDir();

        public void Dispose() { _dir.Dispose(); }

        [Fact]
        public void SavedSessionLoadsBackAndClears()
        {
            // The e-mail goes in with spaces around it; the assertions below expect it back
            // without them.
            Assert.True(ProtectedSessionStore.SaveSession(" ana@example.com ", "access-1", "refresh-1"));
            Assert.True(ProtectedSessionStore.HasSavedSession());
            // The file holds no plain token.
            Assert.DoesNotContain("access-1", File.ReadAllText(ProtectedSessionStore.SessionPath));

            Assert.True(ProtectedSessionStore.TryLoadSession(out string email, out string access, out string refresh));
            Assert.Equal("ana@example.com", email);
            Assert.Equal("access-1", access);
            Assert.Equal("refresh-1", refresh);
            Assert.Equal("ana@example.com", ProtectedSessionStore.LoadRememberedEmail());

            ProtectedSessionStore.ClearSession();
            Assert.False(ProtectedSessionStore.HasSavedSession());
            // A failed load sets the out values to null, so stale values from the earlier
            // successful load cannot leak through.
            Assert.False(ProtectedSessionStore.TryLoadSession(out email, out access, out refresh));
            Assert.Null(email);
            // Forgetting the login clears this one file, so no remembered e-mail is left either.
            Assert.Null(ProtectedSessionStore.LoadRememberedEmail());
        }

        [Fact]
        public void BlankEmailOrTokenIsNotSaved()
        {
            // A whitespace-only e-mail counts as blank, and so does an empty access token;
            // SaveSession returns false and no file is written.
            Assert.False(ProtectedSessionStore.SaveSession(" ", "access", "refresh"));
            Assert.False(ProtectedSessionStore.SaveSession("ana@example.com", "", "refresh"));
            Assert.False(ProtectedSessionStore.HasSavedSession());
        }

        [Fact]
        public void CorruptSessionFileIsDeletedOnLoad()
        {
            // These five bytes cannot be read as a protected session, so the load must fail and
            // also delete the file rather than leave it to fail again on the next start.
            File.WriteAllBytes(ProtectedSessionStore.SessionPath, new byte[] { 1, 2, 3, 4, 5 });
            Assert.False(ProtectedSessionStore.TryLoadSession(out _, out _, out _));
            Assert.False(File.Exists(ProtectedSessionStore.SessionPath));
        }
    }
}
