using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// The row of one contact in the conversations list: the initial in a round badge, the name,
    /// a preview line (last message or presence) and the unread count on the right. The item's
    /// automation name is set by the window, so the parts here are only what is seen.
    /// </summary>
    public sealed class DmContactRow : DockPanel
    {
        /// <summary>The contact's name.</summary>
        public TextBlock NameText { get; private set; }
        /// <summary>Last message or presence, set by the window.</summary>
        public TextBlock Preview { get; private set; }
        /// <summary>Unread count, empty when there is none.</summary>
        public TextBlock Count { get; private set; }

        public DmContactRow(ProfileDto contact)
        {
            LastChildFill = true;
            string username = contact == null ? "" : (contact.username ?? "");
            string clean = username.Trim().TrimStart('@');
            var initial = new TextBlock
            {
                Text = clean.Length == 0 ? "•" : new StringInfo(clean).SubstringByTextElements(0, 1).ToUpperInvariant(),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var badge = new Border { CornerRadius = new CornerRadius(20), Width = 36, Height = 36, Margin = new Thickness(0, 0, 9, 0), Child = initial };
            badge.SetResourceReference(Border.BackgroundProperty, "BrushDmOwn");
            SetDock(badge, Dock.Left);
            Children.Add(badge);

            Count = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            SetDock(Count, Dock.Right);
            Children.Add(Count);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            NameText = new TextBlock { Text = username, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            Preview = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Tag = "muted" };
            text.Children.Add(NameText);
            text.Children.Add(Preview);
            Children.Add(text);
        }
    }
}
