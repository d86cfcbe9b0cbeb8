using System;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// The contact list of the Push to Talk tab (the walkie-talkie calls): one item per contact,
    /// the signed-in account left out, the chosen contact kept chosen across reloads.
    /// </summary>
    public sealed class CallsTab
    {
        private readonly Func<ListBox> _list;
        private readonly Func<ProfileDto, string> _label;

        /// <param name="list">Gives the tab's list (null before the tab is built).</param>
        /// <param name="label">The text read for a contact.</param>
        public CallsTab(Func<ListBox> list, Func<ProfileDto, string> label)
        {
            _list = list;
            _label = label;
        }

        /// <summary>Fills the list with the contacts, keeping the selected contact selected.</summary>
        public void LoadContacts(IList<ProfileDto> contacts, string myId)
        {
            ListBox list = _list();
            if (list == null || contacts == null) return;
            ListBoxItem old = list.SelectedItem as ListBoxItem;
            string selectedId = old != null && old.Tag is ProfileDto p ? p.id : null;
            list.Items.Clear();
            foreach (ProfileDto c in contacts)
            {
                if (c == null || c.id == myId) continue;
                string text = _label(c);
                var item = new ListBoxItem { Content = text, Tag = c, Padding = new System.Windows.Thickness(8, 10, 8, 10) };
                AutomationProperties.SetName(item, text);
                list.Items.Add(item);
                if (c.id == selectedId) list.SelectedItem = item;
            }
        }
    }
}
