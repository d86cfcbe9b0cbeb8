using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// The DM composer under the names SendDmTextAsync uses: the open contact, the message box and
    /// its send button, the pending reply, mentions and the typing notice.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>The server client, under the name the composer, the call banner and the room
        /// dialog call it by.</summary>
        private ApiClient ApiClient { get { return _api; } }

        /// <summary>The contact whose conversation is open, null when none.</summary>
        private string _peerId { get { return _activeContactId; } }

        /// <summary>The DM message box.</summary>
        private TextBox _tbDmMsg { get { return _txtDmInput; } }

        /// <summary>The DM send button.</summary>
        private Button _btnDmSend { get { return _dmSend; } }

        /// <summary>True while the newest message shown in the open conversation is the peer's.</summary>
        private bool _dmOtherSaidLast;

        /// <summary>
        /// Reads the reply waiting in the given composer: the answered message id, its author and a
        /// short excerpt. The reply stays pending until the send succeeds
        /// (TryClearReplyBarAfterSend), so a failed send can be retried as the same reply.
        /// </summary>
        private bool ConsumePendingReplyContext(TextBox box, out int? replyToId, out string replyToAuthor, out string replyToExcerpt)
        {
            replyToId = null; replyToAuthor = null; replyToExcerpt = null;
            if (box == null || box != _txtDmInput || _replyTo == null) return false;
            replyToId = _replyTo.id;
            replyToAuthor = ResolveUserName(_replyTo.sender_id);
            replyToExcerpt = Short(_replyTo.text, 100);
            return true;
        }

        /// <summary>Closes the reply bar of the given composer after a successful send.</summary>
        private bool TryClearReplyBarAfterSend(TextBox box)
        {
            if (box == null || box != _txtDmInput || _replyTo == null) return false;
            SetReplyTo(null);
            return true;
        }

        /// <summary>
        /// The mentions of a draft as markdown links, one per person, e.g. "[@ana](mention:12)".
        /// A marker without a name takes the known user name. No markers give "".
        /// </summary>
        private string BuildMentionMarkdownWithNames(List<MentionMarker> markers)
        {
            if (markers == null || markers.Count == 0) return "";
            var seen = new HashSet<string>();
            var sb = new StringBuilder();
            foreach (MentionMarker m in markers)
            {
                if (m == null || string.IsNullOrEmpty(m.UserId) || !seen.Add(m.UserId)) continue;
                string name = string.IsNullOrWhiteSpace(m.Name) ? ResolveUserName(m.UserId) : m.Name.Trim().TrimStart('@');
                if (sb.Length > 0) sb.Append(' ');
                sb.Append("[@").Append(name.Replace("]", "")).Append("](mention:").Append(m.UserId).Append(')');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Our typing state in the open conversation. True tells the contact at once; false ends
        /// the current typing burst, so the next keystroke notifies again without the 4 s wait.
        /// </summary>
        private void SetDmTyping(bool typing)
        {
            if (!typing)
            {
                _lastTypingSent = DateTime.MinValue;
                return;
            }
            if (string.IsNullOrEmpty(_activeContactId)) return;
            _lastTypingSent = DateTime.UtcNow;
            _ = SendTypingNoticeAsync(_activeContactId);
        }

        private async Task SendTypingNoticeAsync(string peerId)
        {
            try { await _api.SendTypingAsync(peerId); } catch { }
        }

        /// <summary>
        /// The text to show for a failure: the server's own message, or a plain explanation for a
        /// connection failure or timeout.
        /// </summary>
        private static string ExceptionMessage(Exception ex)
        {
            if (ex == null) return "";
            if (ex is ApiException) return ex.Message;
            if (ex is TaskCanceledException || ex is TimeoutException)
                return "o servidor demorou demais para responder.";
            if (ex is HttpRequestException)
                return "sem conexão com o servidor. Verifique a internet.";
            return ex.Message;
        }
    }
}
