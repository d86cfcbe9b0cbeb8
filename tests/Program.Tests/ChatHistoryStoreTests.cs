/*
 * Checks the per-contact chat archive. Older history should be only the signed-in account's
 * archived messages with that contact that come before the last archived page, and a replacing
 * page should leave no older history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QuaroNia.Tests
{
    public class ChatHistoryStoreTests : IDisposable
    {
        private readonly TestDataDir _dir = new TestDataDir();

        public void Dispose() { _dir.Dispose(); }

        /// <summary>
        /// Builds messages with the given ids, in both directions: even ids are sent by me and odd
        /// ids by the peer.
        /// </summary>
        private static List<MessageDto> Page(string me, string peer, params int[] ids)
        {
            return ids.Select(id => new MessageDto { id = id, sender_id = id % 2 == 0 ? me : peer, receiver_id = id % 2 == 0 ? peer : me, text = "m" + id }).ToList();
        }

        [Fact]
        public void OlderMessagesAreTheArchivedOnesBeforeTheLastServerPage()
        {
            // Message 3 is another account's conversation with the same contact on this device.
            var first = Page("ana", "bia", 1, 2);
            first.Add(new MessageDto { id = 3, sender_id = "caio", receiver_id = "bia" });
            ChatHistoryStore.ArchiveMessages("bia", first);
            // The page 4 to 6 becomes the last archived page, so only 1 and 2 count as older; id 3
            // is left out because neither side is the first account.
            ChatHistoryStore.ArchiveMessages("bia", Page("ana", "bia", 4, 5, 6));

            Assert.Equal(new[] { 1, 2 }, ChatHistoryStore.OlderMessages("ana", "bia").Select(m => m.id));
            Assert.True(ChatHistoryStore.HasMore("ana", "bia"));

            // A page that replaces the archive leaves nothing older.
            ChatHistoryStore.ReplaceMessages("bia", Page("ana", "bia", 5, 6));
            Assert.Empty(ChatHistoryStore.OlderMessages("ana", "bia"));
            Assert.False(ChatHistoryStore.HasMore("ana", "bia"));
        }
    }
}
