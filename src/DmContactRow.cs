using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// One row of the contacts list: the avatar with the initial, the name, the preview line
        /// (last message or online state) and the unread count. UpdateDmContact fills Preview and
        /// Count; the screen-reader name is set on the list item.
        /// </summary>
        private sealed class DmContactRow : DockPanel
        {
            /// <summary>The last message, or "Online"/"Offline" when there is none.</summary>
            public TextBlock Preview { get; private set; }

            /// <summary>The number of unread messages, empty when there are none.</summary>
            public TextBlock Count { get; private set; }

            public DmContactRow(ProfileDto contact)
            {
                LastChildFill = true;
                string name = string.IsNullOrWhiteSpace(contact.display_name) ? contact.username : contact.display_name;
                var avatar = DmAvatar(new TextBlock { Text = DmInitial(name) });
                DockPanel.SetDock(avatar, Dock.Left);
                Children.Add(avatar);

                Count = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
                DockPanel.SetDock(Count, Dock.Right);
                Children.Add(Count);

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                Preview = new TextBlock { Tag = "muted", TextTrimming = TextTrimming.CharacterEllipsis };
                text.Children.Add(Preview);
                Children.Add(text);
            }
        }
    }
}
