/*
 * Handles the admin actions of the main window's dialogs: confirming a user move, the admin panel,
 * and the call-invite dialog. Each context class holds a dialog's controls plus a reference back
 * to the main window, whose `_api` admin calls do the work and whose `Announce` speaks the
 * outcome. The admin panel's handlers go through the delegate fields (`report`, `email`,
 * `hasEmail`, `loadOnline`), not the matching methods, so those fields must be assigned before any
 * button fires. API failures are caught in each async handler and turned into a spoken message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private sealed partial class MoveUserDialogContext
        {
            /// <summary>
            /// Reads the target room from the selected combo item's `Tag`. With no selection, or a
            /// tag that isn't a `RoomDto`, it returns and leaves the dialog open so the user can
            /// pick again.
            /// </summary>
            public async void MoveClicked(object sender, RoutedEventArgs e)
            {
                ComboBoxItem selected = cmb.SelectedItem as ComboBoxItem;
                RoomDto room = selected != null ? selected.Tag as RoomDto : null;
                if (room == null)
                {
                    return;
                }
                // The dialog closes before the awaited call, so success or failure is reported on
                // the main window through `Announce`, not inside the dialog.
                dlg.Close();
                try
                {
                    await bit._api.AdminMoveAsync(email, accountId, room.id);
                    bit.Announce(who + " foi movido para a sala " + room.title + ".", true);
                    // Rooms are reloaded only after a successful move, so the list shows the user
                    // in the new room.
                    await bit.LoadRoomsAsync();
                }
                catch (Exception ex)
                {
                    // On failure the error earcon plays and the room list is not reloaded.
                    bit._audio.PlayEarconFireAndForget("error");
                    bit.Announce("Não foi possível mover: " + ex.Message, true);
                }
            }
        }

        private sealed class AdminPanelContext
        {
            public Window dlg;
            public TextBlock status;
            /// <summary>
            /// Handlers call this delegate rather than `Report` directly, so what a message does
            /// depends on what was assigned here.
            /// </summary>
            public Action<string> report;
            public TextBox txtAnn;
            public TextBox txtEmail;
            public Func<string> email;
            public Func<bool> hasEmail;
            public ListBox lstOnline;
            public Func<Task> loadOnline;
            public MainWindow owner;

            /// <summary>
            /// Shows the message in the status text and also speaks it through the owner.
            /// </summary>
            public void Report(string msg)
            {
                status.Text = msg;
                owner.Announce(msg, true);
            }

            public async void SendAnnouncementClicked(object sender, RoutedEventArgs e)
            {
                // Trimming makes a whitespace-only announcement count as empty.
                string text = txtAnn.Text.Trim();
                if (text.Length == 0)
                {
                    report("Escreva o anúncio antes de enviar.");
                    txtAnn.Focus();
                    return;
                }
                try
                {
                    await owner._api.AdminAnnounceAsync(text);
                    // The box is cleared only after the send succeeds, so a failed text stays in
                    // place for a retry.
                    txtAnn.Clear();
                    report("Anúncio enviado para todos que estão conectados.");
                }
                catch (Exception ex)
                {
                    report("Não foi possível enviar o anúncio: " + ex.Message);
                }
            }

            public string GetEmail()
            {
                return txtEmail.Text.Trim();
            }

            public bool HasEmail()
            {
                if (email().Contains("@"))
                {
                    return true;
                }
                report("Digite o e-mail da pessoa.");
                txtEmail.Focus();
                return false;
            }

            public async void KickClicked(object sender, RoutedEventArgs e)
            {
                if (!hasEmail())
                {
                    return;
                }
                try
                {
                    await owner._api.AdminKickAsync(email(), null);
                    report(email() + " foi chutado do servidor.");
                    // Rooms are reloaded after a kick so the room list no longer shows the removed
                    // person.
                    await owner.LoadRoomsAsync();
                }
                catch (Exception ex)
                {
                    report("Não foi possível chutar: " + ex.Message);
                }
            }

            public void BanClicked(object sender, RoutedEventArgs e)
            {
                if (hasEmail())
                {
                    // Banning is not done here; it goes to the owner's confirmation step, which
                    // receives only the e-mail.
                    owner.ConfirmAdminBan(email(), null, null);
                }
            }

            public async void UnbanClicked(object sender, RoutedEventArgs e)
            {
                if (!hasEmail())
                {
                    return;
                }
                try
                {
                    await owner._api.AdminUnbanAsync(email());
                    report(email() + " foi desbanido e pode entrar de novo.");
                }
                catch (Exception ex)
                {
                    report("Não foi possível desbanir: " + ex.Message);
                }
            }

            public void MoveClicked(object sender, RoutedEventArgs e)
            {
                if (hasEmail())
                {
                    // Opens the move dialog with only the e-mail; that dialog's `MoveClicked`
                    // performs the actual move.
                    owner.ShowMoveUserDialog(null, email(), null);
                }
            }

            public async void ListBansClicked(object sender, RoutedEventArgs e)
            {
                try
                {
                    List<AdminBanDto> bans = await owner._api.AdminListBansAsync();
                    // A null list and an empty list give the same "none banned" message.
                    if (bans == null || bans.Count == 0)
                    {
                        report("Nenhum e-mail banido.");
                        return;
                    }
                    List<string> entries = new List<string>();
                    for (int i = 0; i < bans.Count; i++)
                    {
                        entries.Add(bans[i].email + (string.IsNullOrEmpty(bans[i].label) ? "" : " (" + bans[i].label + ")"));
                    }
                    // Two bans "x" and "y" give "2 e-mail(s) banido(s): x; y.".
                    report(bans.Count + " e-mail(s) banido(s): " + string.Join("; ", entries) + ".");
                }
                catch (Exception ex)
                {
                    report("Não foi possível listar os banidos: " + ex.Message);
                }
            }

            public void OnlineListKeyDown(object s2, KeyEventArgs e2)
            {
                ListBoxItem item = lstOnline.SelectedItem as ListBoxItem;
                AdminOnlineDto person = item != null ? item.Tag as AdminOnlineDto : null;
                // Only Enter on a selected person who has an e-mail is handled, and `Handled` is
                // set only then, so other keys keep the list's normal navigation.
                if (e2.Key == Key.Return && person != null && !string.IsNullOrEmpty(person.email))
                {
                    e2.Handled = true;
                    txtEmail.Text = person.email;
                    txtEmail.Focus();
                    report("E-mail de " + person.label + " colocado no campo. Escolha Chutar, Banir ou Mover.");
                }
            }

            public async Task LoadOnlineAsync()
            {
                try
                {
                    List<AdminOnlineDto> online = await owner._api.AdminListOnlineAsync();
                    // The list is cleared only after the call returns, so a failed load leaves the
                    // previous entries visible.
                    lstOnline.Items.Clear();
                    if (online != null)
                    {
                        for (int i = 0; i < online.Count; i++)
                        {
                            AdminOnlineDto person = online[i];
                            // Label "L" with no e-mail and room "R" gives "L, na sala R"; with no
                            // room title it gives "L, fora das salas".
                            string text = person.label
                                + (string.IsNullOrEmpty(person.email) ? "" : ", " + person.email)
                                + (string.IsNullOrEmpty(person.room_title) ? ", fora das salas" : ", na sala " + person.room_title);
                            ListBoxItem item = new ListBoxItem { Content = text, Tag = person };
                            // Sets the automation name to the same text so screen readers read
                            // exactly what is displayed.
                            AutomationProperties.SetName(item, text);
                            lstOnline.Items.Add(item);
                        }
                    }
                    // A null result is reported as zero people.
                    report((online != null ? online.Count : 0) + " pessoa(s) conectada(s).");
                }
                catch (Exception ex)
                {
                    report("Não foi possível carregar quem está conectado: " + ex.Message);
                }
            }

            public async void RefreshClicked(object sender, RoutedEventArgs e)
            {
                await loadOnline();
            }

            public void CloseClicked(object sender, RoutedEventArgs e)
            {
                dlg.Close();
            }

            public async void DialogLoaded(object sender, RoutedEventArgs e)
            {
                // Focus goes to the announcement box first, then the online list loads through the
                // `loadOnline` delegate.
                txtAnn.Focus();
                await loadOnline();
            }
        }

        private sealed partial class CallInviteDialogContext
        {
            public string callId;
            public Window dlg;
            public ListBox lst;
            public Func<Task> invite;
            public MainWindow owner;

            public void CloseClicked(object sender, RoutedEventArgs e)
            {
                dlg.Close();
            }

            public void FocusFirstItem(object sender, RoutedEventArgs e)
            {
                // `ContainerFromIndex` gives null when the list is empty or its first container
                // has not been generated yet; in that case the list itself gets focus.
                ListBoxItem first = lst.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (first != null)
                {
                    first.Focus();
                    return;
                }
                lst.Focus();
            }
        }
    }
}
