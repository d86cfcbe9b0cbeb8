using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>Unread DM count per contact id, shown in the contact rows. Static, like the
        /// UnreadOf and LastIdOf helpers that read it.</summary>
        private static readonly Dictionary<string, int> _unreadByPeer = new Dictionary<string, int>();

        /// <summary>Newest DM id per contact id, used to sort the contact list (it only moves
        /// forward).</summary>
        private static readonly Dictionary<string, int> _lastIdByPeer = new Dictionary<string, int>();

        /// <summary>
        /// One row of the DM contact list: the avatar with the contact's initial, the name, a line
        /// with the last message (or online state) and the unread count at the right. UpdateDmContact
        /// fills Preview and Count; the list item carries the accessible name.
        /// </summary>
        private sealed class DmContactRow : DockPanel
        {
            /// <summary>The second line: last message preview or "Online"/"Offline".</summary>
            public readonly TextBlock Preview;

            /// <summary>The unread count, empty when there is nothing unread.</summary>
            public readonly TextBlock Count;

            public DmContactRow(ProfileDto contact)
            {
                string name = contact == null ? "" : (string.IsNullOrWhiteSpace(contact.display_name) ? contact.username : contact.display_name);
                LastChildFill = true;

                var avatar = DmAvatar(new TextBlock { Text = DmInitial(name) });
                DockPanel.SetDock(avatar, Dock.Left);
                Children.Add(avatar);

                Count = new TextBlock
                {
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 4, 0)
                };
                Count.SetResourceReference(TextBlock.ForegroundProperty, "BrushAccent");
                DockPanel.SetDock(Count, Dock.Right);
                Children.Add(Count);

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var title = new TextBlock { Text = name ?? "", FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
                title.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextMain");
                Preview = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
                Preview.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextMuted");
                text.Children.Add(title);
                text.Children.Add(Preview);
                Children.Add(text);
            }
        }
    }
}
