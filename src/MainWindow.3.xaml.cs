/*
 * Builds the main window's modal dialogs for server administration, moving and banning people,
 * inviting into a call, keyboard help and clearing the audio cache. It also holds the keyboard
 * plumbing for the rooms tree and tab strips. Every dialog comes from CreateStyledDialog and is
 * filled with a StackPanel whose Tab order cycles. Each is themed with ApplyStyleRecursive at 14
 * points scaled by the font preference and shown modally, so the calling method waits until it
 * closes. Server calls go through _poller, and failures become spoken text through Errors and
 * Announce. A native message hook sends the Applications key to one of two context menus, and the
 * room menu keeps the room and user it was opened for in _menuRoom and _menuUser until it closes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Asks before banning one person and bans on confirmation; who is the label when there is
        /// one, else the e-mail. The dialog closes itself only on success, so a failed ban leaves
        /// it open for another try.
        /// </summary>
        private void ConfirmAdminBan(string email, string accountId, string label)
        {
            var who = label ?? email;
            var dlg = CreateStyledDialog("Banir " + who + "?", 480, 230);

            var panel = new StackPanel { Margin = new Thickness(16) };
            var msg = new TextBlock { Text = "Banir " + who + "? A pessoa é desconectada agora e não consegue entrar nem criar outra conta com o mesmo e-mail até um administrador desbanir.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnNo = MakeButton("Cancelar (Esc)", "default", (s, e) => dlg.Close());
            // IsCancel makes Esc press this button, which closes the dialog without a request.
            btnNo.IsCancel = true;
            btnNo.Margin = new Thickness(0, 0, 8, 0);
            var btnYes = MakeButton("Sim, banir", "danger", async (s, e) =>
            {
                // Cancel is disabled for the duration of the request and re-enabled only on
                // failure; on success the dialog closes instead.
                btnNo.IsEnabled = false;
                // Both the e-mail and the account id are passed to the server here.
                bool ok = await _poller.BanAsync(email, accountId);
                if (ok) { Announce("Pessoa banida.", true); dlg.Close(); }
                else
                {
                    btnNo.IsEnabled = true;
                    // A timeout shows a blocking message box over the dialog; any other failure is
                    // spoken through Announce.
                    if (Errors.LastWasTimeout) MessageBox.Show("Sem resposta do servidor. Verifique a rede e tente novamente.", "GS Talk");
                    else Announce(Errors.MessageFor(ApiResult.Forbidden, "Não foi possível banir"), true);
                }
            });
            actions.Children.Add(btnNo);
            actions.Children.Add(btnYes);
            panel.Children.Add(msg);
            panel.Children.Add(actions);
            // Cycle keeps Tab inside the panel, wrapping from the last button back to the first
            // control instead of leaving the dialog.
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            // Styling runs after all children are added so it reaches each of them; the size is 14
            // points times FontScale/100, so FontScale 125 gives 17.5.
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // Focus starts on Cancel, not on the danger button, so the first activation key
            // cancels.
            dlg.Loaded += (s, e) => btnNo.Focus();
            // ShowDialog blocks this method until the dialog is closed.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Moves one person to a room chosen from a combo box that lists every entry of _rooms;
        /// with no rooms it only announces that and shows no dialog.
        /// </summary>
        private void ShowMoveUserDialog(string accountId, string email, string label)
        {
            var who = label ?? email;
            if (_rooms.Count == 0) { Announce("Não há salas para mover a pessoa.", true); return; }
            var dlg = CreateStyledDialog("Mover " + who, 480, 250);

            var panel = new StackPanel { Margin = new Thickness(16) };
            var lbl = new TextBlock { Text = "Mover " + who + " para a sala:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            var cmb = new ComboBox { MinHeight = 40, Margin = new Thickness(0, 0, 0, 14) };
            AutomationProperties.SetName(cmb, "Sala de destino para " + who);
            // Each item shows the RoomDisplayTitle text and carries the RoomDto in Tag, which the
            // Move handler reads back.
            for (int i = 0; i < _rooms.Count; i++) cmb.Items.Add(new ComboBoxItem { Content = RoomDisplayTitle(_rooms[i]), Tag = _rooms[i] });
            // Index 0 always exists here because an empty _rooms returned earlier.
            cmb.SelectedIndex = 0;

            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancel = MakeButton("Cancelar (Esc)", "default", (s, e) => dlg.Close());
            btnCancel.IsCancel = true;
            btnCancel.Margin = new Thickness(0, 0, 8, 0);
            var btnOk = MakeButton("Mover", "primary", async (s, e) =>
            {
                // With no selection, or an item whose Tag is not a room, the click is ignored.
                if (!(cmb.SelectedItem is ComboBoxItem item) || !(item.Tag is RoomDto target)) return;
                // This move passes the account id as well as the e-mail, unlike the admin panel's
                // move, which sends only the e-mail.
                bool ok = await _poller.MoveUserAsync(accountId, email, target.id);
                if (ok) { Announce("Pessoa movida para " + target.title + ".", true); dlg.Close(); }
                else
                {
                    if (Errors.LastWasTimeout) MessageBox.Show("Sem resposta do servidor. Verifique a rede e tente novamente.", "GS Talk");
                    else Announce(Errors.MessageFor(ApiResult.Forbidden, "Não foi possível mover"), true);
                }
            });
            // IsDefault lets Enter pressed in the combo box trigger the move.
            btnOk.IsDefault = true;
            actions.Children.Add(btnCancel);
            actions.Children.Add(btnOk);
            panel.Children.Add(lbl);
            panel.Children.Add(cmb);
            panel.Children.Add(actions);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            dlg.Loaded += (s, e) => cmb.Focus();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Builds the admin panel with a broadcast box, actions on a typed e-mail and the list of
        /// people known to the server. Non-admins get a spoken refusal and no dialog.
        /// </summary>
        private void ShowAdminDialog()
        {
            if (!IsAdmin) { Announce("Somente administradores podem abrir a administração.", true); return; }
            var dlg = CreateStyledDialog("Administração do servidor — GS Talk", 620, 640);

            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            var panel = new StackPanel { Margin = new Thickness(16) };
            var status = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            // The assertive live setting makes screen readers read each status change as soon as
            // it happens.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);

            // report sends every outcome both to the visible status line and to Announce.
            Action<string> report = msg => { status.Text = msg; Announce(msg, true); };

            var lblAnn = new TextBlock { Text = "Anúncio para todos que estão conectados", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            lblAnn.Tag = "h2";
            // AcceptsReturn false keeps Enter from inserting line breaks; MaxLength caps the text
            // at 500 characters.
            var txtAnn = new TextBox { MinHeight = 60, Padding = new Thickness(8), TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, MaxLength = 500, Margin = new Thickness(0, 0, 0, 6) };
            AutomationProperties.SetName(txtAnn, "Texto do anúncio para todos que estão conectados, até 500 caracteres");
            var btnAnn = MakeButton("Enviar anúncio para todos", "primary", async (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtAnn.Text)) { report("Escreva o texto do anúncio."); txtAnn.Focus(); return; }
                // The text is trimmed before sending, and the box is cleared only after the server
                // accepts it.
                bool ok = await _poller.BroadcastAsync(txtAnn.Text.Trim());
                string msg = ok ? "Anúncio enviado."
                    : (Errors.LastWasTimeout ? "Sem resposta do servidor. Verifique a rede e tente novamente."
                        : Errors.MessageFor(ApiResult.Forbidden, "Não foi possível enviar o anúncio"));
                report(msg);
                if (ok) txtAnn.Text = "";
            });
            btnAnn.Margin = new Thickness(0, 0, 0, 16);

            var lblUser = new TextBlock { Text = "Pessoa pelo e-mail", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            lblUser.Tag = "h2";
            var txtEmail = new TextBox { MinHeight = 40, Padding = new Thickness(8), MaxLength = 320, Margin = new Thickness(0, 0, 0, 6) };
            AutomationProperties.SetName(txtEmail, "E-mail da pessoa para chutar, banir, desbanir ou mover");
            // email reads the box afresh on each call, so every action uses what is typed at the
            // moment of the click.
            Func<string> email = () => (txtEmail.Text ?? "").Trim();
            // Accepts any trimmed text containing "@": "ana" fails, reports and moves focus back
            // to the box, while "ana@x" passes; no other format check is made.
            Func<bool> hasEmail = () => { if (email().Length > 0 && email().Contains("@")) return true; report("Digite o e-mail de uma pessoa (da lista Online ou conhecido)."); txtEmail.Focus(); return false; };
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
            var btnKick = MakeButton("Chutar", "default", async (s, e) =>
            {
                if (!hasEmail()) return;
                var r = await _poller.KickAsync(email());
                // Kick and unban get an ApiResult back, so their failure text comes from the
                // actual result; ban and move return only a bool.
                report(r.Ok ? "Desconectado." : Errors.MessageFor(r, "Não foi possível chutar"));
            });
            btnKick.Margin = new Thickness(0, 0, 8, 6);
            var btnBan = MakeButton("Banir", "danger", async (s, e) =>
            {
                if (!hasEmail()) return;
                // Ban first asks for OK in a message box; Cancel or closing the box stops before
                // any request.
                if (!MessageBox.Show(this, "Banir " + email() + "? Essa pessoa fica de fora até um administrador desbanir.", "Confirmar banimento", MessageBoxButton.OKCancel, MessageBoxImage.Warning).Equals(MessageBoxResult.OK)) return;
                // Only the e-mail is sent here, without an account id.
                bool ok = await _poller.BanAsync(email());
                report(ok ? "Banido." : (Errors.LastWasTimeout ? "Sem resposta do servidor. Verifique a rede e tente novamente." : Errors.MessageFor(ApiResult.Forbidden, "Não foi possível banir")));
            });
            btnBan.Margin = new Thickness(0, 0, 8, 6);
            var btnUnban = MakeButton("Desbanir", "default", async (s, e) =>
            {
                if (!hasEmail()) return;
                var r = await _poller.UnbanAsync(email());
                // A NotFound result is reported as there being no ban for that e-mail.
                report(r.Ok ? "Pessoa desbanida." : (r == ApiResult.NotFound ? "Não há banimento para esse e-mail." : Errors.MessageFor(r, "Não foi possível desbanir")));
            });
            btnUnban.Margin = new Thickness(0, 0, 8, 6);

            var btnMove = MakeButton("Mover para outra sala", "default", async (s, e) =>
            {
                if (!hasEmail()) return;
                if (_rooms.Count == 0) { report("Não há salas para mover."); return; }
                // The default target is the first room that is not temporary, or the first room of
                // all. A room selected in the tree overrides it; without one, the target is a room
                // other than the one the person is in, from the online list.
                var pick = _rooms.FirstOrDefault(r => r != null && r.temporary == false) ?? _rooms[0];
                var t = _roomsTree != null ? _roomsTree.SelectedItem as TreeViewItem : null;
                if (t != null && t.Tag is RoomDto r0) pick = r0;
                else
                {
                    // Finds the person among the admin list's rows by case-insensitive e-mail;
                    // when they are not listed, the default room is used without checking their
                    // current room.
                    var who = _lstUsers.Items.OfType<OnlineUserRow>().FirstOrDefault(u => u.Email.Equals(email(), StringComparison.OrdinalIgnoreCase));
                    // Example: with rooms [A temporary, B, C] and the person in B, pick starts as
                    // B and becomes C; with only A and B it becomes A; with B alone it stays B and
                    // the next check stops with a message.
                    if (who != null && !string.IsNullOrEmpty(who.RoomId) && pick.id == who.RoomId)
                        pick = _rooms.FirstOrDefault(r => r != null && r.id != who.RoomId && r.temporary == false)
                            ?? _rooms.FirstOrDefault(r => r != null && r.id != who.RoomId) ?? pick;
                    if (who != null && pick.id == who.RoomId) { report("Não há outra sala para mover essa pessoa."); return; }
                }
                // A null account id means the server receives only the e-mail for this move.
                bool ok = await _poller.MoveUserAsync(null, email(), pick.id);
                report(ok ? "Pessoa movida para " + pick.title + "." : (Errors.LastWasTimeout ? "Sem resposta do servidor. Verifique a rede e tente novamente." : Errors.MessageFor(ApiResult.Forbidden, "Não foi possível mover")));
            });
            btnMove.Margin = new Thickness(0, 0, 8, 6);

            var btnBanned = MakeButton("Ver e-mails banidos", "default", async (s, e) =>
            {
                // The banned list opens its own modal dialog; only a failure to load it is
                // reported here.
                var r = await ShowBannedEmailsDialogAsync();
                if (!r.Ok) report(Errors.MessageFor(r, "Não foi possível carregar os banidos"));
            });
            btnBanned.Margin = new Thickness(0, 0, 8, 6);
            actions.Children.Add(btnKick);
            actions.Children.Add(btnBan);
            actions.Children.Add(btnUnban);
            actions.Children.Add(btnMove);
            actions.Children.Add(btnBanned);

            var lblOnline = new TextBlock { Text = "Quem está conectado agora", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            lblOnline.Tag = "h2";
            var lstOnline = new ListBox { MinHeight = 120, MaxHeight = 220, Margin = new Thickness(0, 0, 0, 6) };
            // _lstUsers points at this list, so the move action's lookup reads the rows shown
            // here.
            _lstUsers = lstOnline;
            AutomationProperties.SetName(lstOnline, "Pessoas conectadas. Enter coloca o e-mail no campo acima.");
            // Enter on a row copies its e-mail into the box and moves focus there, ready for an
            // action button.
            lstOnline.KeyDown += (s, e) => { if (e.Key == Key.Enter && lstOnline.SelectedItem is OnlineUserRow row) { txtEmail.Text = row.Email; txtEmail.Focus(); e.Handled = true; } };
            // No handler yet; Click is attached once loadOnline exists.
            var btnRefresh = MakeButton("Atualizar lista de conectados", "default", null);
            btnRefresh.Margin = new Thickness(0, 0, 0, 16);
            Func<Task> loadOnline = async () =>
            {
                // A null user list means no answer from the server; the list is cleared first, so
                // it stays empty in that case.
                var (users, online) = await _poller.FetchOnlineAsync();
                lstOnline.Items.Clear();
                if (users == null) { report("Sem resposta do servidor. Verifique a rede e tente novamente."); return; }
                // Online rows come first because key "0" sorts before "1", then rows order by name
                // or e-mail ignoring case; offline "Ana" and online "Zé" give Zé, then Ana.
                users.Sort((a, b) =>
                {
                    int ca = string.Compare(a.IsOnline ? "0" : "1", b.IsOnline ? "0" : "1", StringComparison.Ordinal);
                    if (ca != 0) return ca;
                    return string.Compare(a.Username ?? a.Email, b.Username ?? b.Email, StringComparison.OrdinalIgnoreCase);
                });
                // The admin's own account is left out of the rows.
                foreach (var u in users) { if (u.AccountId != null && u.AccountId == _me?.id) continue; lstOnline.Items.Add(new OnlineUserRow(u.Username ?? u.Email, u.Email, u.IsOnline, u.ActionReason ?? "", u.RoomId)); }
                // The count is of rows shown, which include offline people, while online is the
                // server's figure: 5 rows and online 3 give "5 pessoa(s) conectada(s) (3
                // online).", and online 0 drops the parenthesis.
                report(lstOnline.Items.Count + " pessoa(s) conectada(s)" + (online > 0 ? " (" + online + " online)." : "."));
            };
            btnRefresh.Click += async (s, e) => await loadOnline();
            var btnCloseAdmin = MakeButton("Fechar (Esc)", "default", (s, e) => dlg.Close());
            btnCloseAdmin.IsCancel = true;
            btnCloseAdmin.HorizontalAlignment = HorizontalAlignment.Right;

            panel.Children.Add(status);
            panel.Children.Add(lblAnn);
            panel.Children.Add(txtAnn);
            panel.Children.Add(btnAnn);
            panel.Children.Add(lblUser);
            panel.Children.Add(txtEmail);
            panel.Children.Add(actions);
            panel.Children.Add(lblOnline);
            panel.Children.Add(lstOnline);
            panel.Children.Add(btnRefresh);
            panel.Children.Add(btnCloseAdmin);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            scroller.Content = panel;
            dlg.Content = scroller;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // On opening, focus goes to the e-mail box first, then the list is loaded.
            dlg.Loaded += async (s, e) =>
            {
                txtEmail.Focus();
                await loadOnline();
            };
            dlg.ShowDialog();
        }

        #region Convidar para chamada

        /// <summary>
        /// Invites one more person from the live roster into the answered call. The peer's e-mail
        /// is filled in from the roster by account id. Then the first member who is neither the
        /// peer nor already in a call gets the invitation, and nobody else is invited in that run.
        /// </summary>
        private async Task ShowInviteToCallDialogAsync()
        {
            // TryGetPeopleTarget has already announced the reason whenever it returns nulls.
            var (room, call) = TryGetPeopleTarget();
            if (room == null || call == null) return;
            var roster = await _poller.FetchLiveRosterAsync();
            if (roster == null)
            {
                Announce("Sem resposta do servidor. Verifique a rede e tente novamente.", true);
                return;
            }
            // Email stays null when the peer is not on the roster; the comparison below then
            // excludes only members whose own e-mail is null.
            if (call.Email == null) call.Email = roster.FirstOrDefault(m => m != null && m.id == call.AccountId)?.email;
            var picked = roster.FirstOrDefault(m =>
                !string.Equals(m.email, call.Email, StringComparison.OrdinalIgnoreCase) && !m.in_call);
            if (picked == null)
            {
                Announce("Todo mundo que está na sala agora já está nesta chamada.", false);
                return;
            }
            // The call object, not a room id, goes as the first argument.
            bool ok = await _poller.InviteCallAsync(room, picked.email);
            string frase;
            if (ok)
            {
                frase = "Convite enviado. Espere a pessoa aceitar; quando ela aceitar, você também entra na chamada.";
                // _session is null without an active call; the sentence then only goes to
                // Announce.
                _session?.AppendLog(frase, ChatParticipant.Self);
                Announce(frase, true);
            }
            else
            {
                frase = Errors.LastWasTimeout
                    ? "Sem resposta do servidor. Verifique a rede e tente novamente."
                    : Errors.MessageFor(ApiResult.NotFound, "Não foi possível convidar essa pessoa");
                _session?.AppendLog(frase, ChatParticipant.System);
                Announce(frase, true);
            }
        }

        #endregion Convidar para chamada

        #region Atalhos e Ajuda

        /// <summary>
        /// Shows a fixed list of keyboard shortcuts with a single button that closes the dialog.
        /// </summary>
        private void ShowHelpDialog()
        {
            var dlg = CreateStyledDialog("Atalhos de Teclado e Ajuda — GS Talk", 620, 440);
            var panel = new StackPanel { Margin = new Thickness(16) };
            var helpText = "Atalhos globais do GS Talk (compatível com NVDA e JAWS):\n\n" +
                           "• Alt + 1 a Alt + 5: Alternar entre Início, Mensagens, Push to Talk, Perfil e Configurações.\n" +
                           "• Ctrl + M: Ativar ou desativar o microfone contínuo ao vivo na sala.\n" +
                           "• F9 ou Ctrl + Shift + Espaço: na aba Push to Talk, com um contato escolhido, segure para falar e solte para parar.\n" +
                           "• Mensagem de voz no privado: Ctrl+R grava e Ctrl+R novamente encerra e envia. Esc cancela. O botão de microfone também aceita Enter.\n" +
                           "• Enter sobre mensagem de voz no histórico: reproduz ou pausa diretamente.\n" +
                           "• Alt + R: Repetir o último áudio da conversa privada aberta.\n" +
                           "• Ctrl + 1 a Ctrl + 9: Tocar efeitos na sala ou na chamada. Ctrl + 0 pausa o efeito atual. Pressione duas vezes rapidamente para pará-lo. Para continuar, use Retomar efeito na mesa.\n" +
                           "• Árvore de Salas: Setas percorrem, Seta Direita expande usuários, E (ou Enter) entra na sala, F2 renomeia, Delete exclui, tecla Aplicações (ou Shift + F10) abre as opções da sala. Administradores, num usuário, podem mover, chutar e banir.\n" +
                           "• R: Sair da sala, em qualquer lugar do programa (menos nos campos de texto).\n" +
                           "• Alt + C: Convidar mais uma pessoa para a chamada (na janela da chamada).\n" +
                           "• Alt + A: Atender a chamada recebida (com chamada em andamento, vai para a chamada).\n" +
                           "• Alt + D: Recusar a chamada recebida ou encerrar a chamada em andamento.\n" +
                           "• Alt + H: Abrir esta janela de ajuda.\n" +
                           "• Esc: Encerrar PTT ativo ou fechar janelas modais.";
            var lbl = new TextBlock { Text = helpText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            var btnClose = MakeButton("Entendi, Fechar (Esc)", "primary", (s, e) => dlg.Close());
            btnClose.IsCancel = true;
            // With both IsCancel and IsDefault set, Esc and Enter each close the dialog.
            btnClose.IsDefault = true;
            btnClose.HorizontalAlignment = HorizontalAlignment.Right;
            panel.Children.Add(lbl);
            panel.Children.Add(btnClose);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            dlg.Loaded += (s, e) => btnClose.Focus();
            dlg.ShowDialog();
        }

        #endregion Atalhos e Ajuda

        #region Limpar Cache de Audios
        /// <summary>
        /// Confirms, then deletes the audio files cached under Program.DataDir; messages on the
        /// server are not touched.
        /// </summary>
        private void ShowClearCacheDialog()
        {
            var dlg = CreateStyledDialog("Apagar Todos os Áudios do Cache?", 480, 230);
            var panel = new StackPanel { Margin = new Thickness(16) };
            var msg = new TextBlock { Text = "Esta ação remove os arquivos de áudio Opus salvos no cache local deste computador para liberar espaço. As mensagens no servidor e suas configurações serão mantidas.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnNo = MakeButton("Cancelar (Esc)", "default", (s, e) => dlg.Close());
            btnNo.IsCancel = true;
            btnNo.Margin = new Thickness(0, 0, 8, 0);
            var btnYes = MakeButton("Sim, Apagar Cache", "danger", (s, e) =>
            {
                // The dialog closes before the deletion starts, so the outcome is spoken after it
                // is gone.
                dlg.Close();
                try
                {
                    // false means some files could not be removed; that is reported as a partial
                    // result rather than as an error.
                    bool clean = AudioCacheStore.ClearAudioCache(Program.DataDir);
                    Announce(clean ? "Todos os áudios do cache foram removidos com sucesso." : "Alguns arquivos do cache são ocupados e não puderam ser removidos agora, mas todos os áudios salvos nas mensagens continuam funcionando.", true);
                }
                catch (Exception ex) { Announce(ex.Message ?? "Falha ao apagar cache.", true); }
            });
            actions.Children.Add(btnNo);
            actions.Children.Add(btnYes);
            panel.Children.Add(msg);
            panel.Children.Add(actions);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            dlg.Loaded += (s, e) => btnNo.Focus();
            dlg.ShowDialog();
        }
        #endregion Limpar Cache de Audios

        /// <summary>
        /// Creates a window owned by the main window, centred on it and not resizable, with the
        /// theme's colours and the scaled font; the caller fills Content and calls ShowDialog. The
        /// focus style is the WcagFocusStyle resource when it is a Style, otherwise null.
        /// </summary>
        private Window CreateStyledDialog(string title, double w, double h)
        {
            var theme = ThemePalette.ForName(_prefs.Theme);
            return new Window { Title = title, Owner = this, Width = w, Height = h, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, FocusVisualStyle = Resources["WcagFocusStyle"] as System.Windows.Style, Background = theme.SurfaceBg, Foreground = theme.TextMain, FontSize = 14.0 * (_prefs.FontScale / 100.0) };
        }

        /// <summary>
        /// Admin only when a profile is loaded and it carries is_admin.
        /// </summary>
        private bool IsAdmin => _me != null && _me.is_admin;

        /// <summary>
        /// Suffixes follow a fixed order: a temporary room "X" with a password gives "X (sala
        /// temporária) (com senha)"; null gives an empty string.
        /// </summary>
        private static string RoomDisplayTitle(RoomDto r) { if (r == null) return ""; string titleWithState = r.temporary ? r.title + " (sala temporária)" : r.title; if (r.has_password) return titleWithState + " (com senha)"; return titleWithState; }
        /// <summary>
        /// Builds a tree node for a user inside a room. An empty id or one starting with "name:"
        /// gives a null AccountId, which keeps admin actions off that node, and the accessible name
        /// mentions the Applications key only for admins on nodes with an account.
        /// </summary>
        private TreeViewItem MakeUserNode(RoomDto r, string label, string id) { var ch = new TreeViewItem { Header = label }; string accId = !string.IsNullOrEmpty(id) && !id.StartsWith("name:", StringComparison.Ordinal) ? id : null; ch.Tag = new RoomUserNode { AccountId = accId, Label = label, Room = r }; AutomationProperties.SetName(ch, "Usuário " + label + " na sala " + r.title + (IsAdmin && accId != null ? ". Tecla Aplicações para mover, chutar ou banir." : "")); return ch; }
        /// <summary>
        /// An online contact "ana" with 1 unread gives "ana, online, 1 não lida", with 3 gives
        /// "ana, online, 3 não lidas", and with 0 adds nothing after the status.
        /// </summary>
        private static string ContactLabel(ProfileDto c) { if (c == null) return ""; int unread = UnreadOf(c.id); return c.username + (c.online ? ", online" : ", offline") + (unread > 0 ? $", {unread} {(unread == 1 ? "não lida" : "não lidas")}" : ""); }

        /// <summary>
        /// True while focus is anywhere in the rooms tree or its context menu is open, so the key
        /// pressed from the open menu is still claimed.
        /// </summary>
        private bool RoomsTreeOwnsKeyboard()
        {
            if (_roomsTree == null) return false;
            if (_roomsTree.IsKeyboardFocusWithin) return true;
            return _roomsTree.ContextMenu != null && _roomsTree.ContextMenu.IsOpen;
        }

        /// <summary>
        /// Native window hook for the Applications key and keyboard context-menu requests. It
        /// checks two owners in turn: first the feed tested by DmFeedOwnsKeyboard with its menu
        /// _dmMenu, then the rooms tree. It returns IntPtr.Zero on every path, and setting handled
        /// is what stops further processing.
        /// </summary>
        private IntPtr AppsKeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
                {
                    // 0x5D is the Applications key.
                    if (wParam.ToInt64() == 0x5D && DmFeedOwnsKeyboard())
                    {
                        handled = true;
                        // Bit 30 of lParam is set when the key was already down, so auto-repeat
                        // while it is held does not reopen the menu.
                        bool repeat = ( lParam.ToInt64() & 0x40000000L ) != 0;
                        if (!repeat && ( _dmMenu == null || !_dmMenu.IsOpen ))
                        {
                            // Opening is queued at Input priority instead of being done inside the
                            // hook.
                            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OpenDmMessageMenu));
                        }
                        return IntPtr.Zero;
                    }
                }
                else if (msg == WM_KEYUP || msg == WM_SYSKEYUP)
                {
                    // The matching key-up is also marked handled, so neither half of the press
                    // goes on to default processing while that feed owns the keyboard.
                    if (wParam.ToInt64() == 0x5D && DmFeedOwnsKeyboard())
                    {
                        handled = true;
                        return IntPtr.Zero;
                    }
                }

                if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
                {
                    if (wParam.ToInt64() == 0x5D) // VK_APPS
                    {
                        // Outside the rooms tree the key is left to default handling.
                        if (!RoomsTreeOwnsKeyboard()) return IntPtr.Zero;
                        handled = true;
                        bool repeat = ( lParam.ToInt64() & 0x40000000L ) != 0;
                        if (!repeat && ( _roomsTree.ContextMenu == null || !_roomsTree.ContextMenu.IsOpen ))
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OpenRoomOptionsMenu));
                        }
                    }
                }
                else if (msg == WM_KEYUP || msg == WM_SYSKEYUP)
                {
                    if (wParam.ToInt64() == 0x5D)
                    {
                        if (!RoomsTreeOwnsKeyboard()) return IntPtr.Zero;
                        handled = true;
                    }
                }
                else if (msg == WM_CONTEXTMENU)
                {
                    // An lParam of -1 marks a request from the keyboard rather than a mouse
                    // position; mouse requests pass through unhandled.
                    if (lParam.ToInt64() == -1) // Posição do mouse dispara-se por injeção de teclado/acessibilidade
                    {
                        handled = true;
                        // The feed is served first; if its menu is already open, the rooms tree is
                        // checked next.
                        if (DmFeedOwnsKeyboard())
                        {
                            if (_dmMenu == null || !_dmMenu.IsOpen)
                            {
                                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OpenDmMessageMenu));
                                return IntPtr.Zero;
                            }
                        }
                        if (_roomsTree != null && _roomsTree.IsKeyboardFocusWithin)
                        {
                            if (_roomsTree.ContextMenu == null || !_roomsTree.ContextMenu.IsOpen)
                            {
                                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OpenRoomOptionsMenu));
                            }
                        }
                    }
                }
            }
            catch { }
            // Exceptions raised above are dropped by the empty catch, and the hook still returns
            // here.
            return IntPtr.Zero;
        }

        #region Setas percorrem as abas

        /// <summary>
        /// Adds Left, Right, Home and End handling to a tab strip: tabs that are disabled or not
        /// visible are skipped, Left and Right wrap around at the ends, and the tab reached is both
        /// selected and focused.
        /// </summary>
        private void WireTabArrows(System.Windows.Controls.TabControl tc)
        {
            if (tc == null) return;
            tc.PreviewKeyDown += (s, e) =>
            {
                var hi = e.OriginalSource as TabItem;
                // Only keys on this control's own tab headers count; headers of a nested
                // TabControl and the tab contents are ignored.
                if (hi == null || ItemsControl.ItemsControlFromItemContainer(hi) != tc) return;
                // Any modifier, such as Ctrl+Left, leaves the key to other handlers.
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None) return;
                if (e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End) return;
                // The key is consumed even when no other tab is found, so the default tab
                // navigation never runs for these keys.
                e.Handled = true;

                int c = tc.Items.Count;
                int first = tc.Items.IndexOf(hi); int ultim = -1;
                if (e.Key == Key.Home || e.Key == Key.End)
                {
                    // Home scans upward from 0 and End downward from c − 1, stopping at the first
                    // usable tab.
                    int genesis = e.Key == Key.Home ? 0 : c - 1, dG = e.Key == Key.Home ? 1 : -1;
                    for (int i = genesis; i >= 0 && i < c; i += dG) { if (tc.Items[i] is TabItem tr && tr.IsEnabled && tr.Visibility == Visibility.Visible) { ultim = i; break; } }
                }
                else
                {
                    int n = e.Key == Key.Right ? 1 : -1;
                    // step stops before c, so every other tab is tried once and the current one
                    // never.
                    for (int step = 1; step < c; step++)
                    {
                        // Adding c before the second modulo keeps the index non-negative: with c =
                        // 5, first = 0 and Left, step 1 gives ((−1 % 5) + 5) % 5 = 4.
                        int j = ( ( first + (n * step) ) % c + c ) % c;
                        if (tc.Items[j] is TabItem t && t.IsEnabled && t.Visibility == Visibility.Visible) { ultim = j; break; }
                    }
                }
                // Nothing changes when no usable tab exists or the target is the current tab.
                if (ultim < 0 || ultim == first) return;
                var dest = (TabItem)tc.Items[ultim];
                tc.SelectedIndex = ultim;
                dest.Focus();
            };
        }

        /// <summary>
        /// The room that menu commands act on: the one captured when the menu opened, otherwise the
        /// tree selection, where a user node gives its room.
        /// </summary>
        private RoomDto MenuRoom() { if (_menuRoom != null) return _menuRoom; var t = _roomsTree?.SelectedItem as TreeViewItem; if (t != null) { if (t.Tag is RoomDto r) return r; if (t.Tag is RoomUserNode n) return n.Room; } return null; }

        /// <summary>
        /// Opens the rooms tree's context menu for the selected node, deciding which items are
        /// enabled or shown and whose name they carry.
        /// </summary>
        private void OpenRoomOptionsMenu()
        {
            if (_roomsTree == null || _roomsTree.ContextMenu == null) return;
            var t = _roomsTree.SelectedItem as TreeViewItem;
            RoomUserNode selNode = t?.Tag as RoomUserNode;
            RoomDto r = t?.Tag as RoomDto ?? selNode?.Room;

            // A selected node with neither tag falls back to its parent node's room.
            if (r == null && t != null)
            {
                var parentItem = ItemsControl.ItemsControlFromItemContainer(t) as TreeViewItem;
                if (parentItem != null && parentItem.Tag is RoomDto pr) r = pr;
            }

            if (r == null)
            {
                Announce(_rooms.Count == 0 ? "Nenhuma sala criada. Use o botão Criar Sala para criar a primeira." : "Desça com a seta até uma sala para abrir as opções da sala.", false);
                return;
            }

            // Kept until the menu closes, so command handlers act on this room even if the tree
            // selection changes meanwhile.
            _menuRoom = r;
            // User items appear only for admins, on a node that has an account id other than their
            // own.
            bool userEligible = IsAdmin && selNode != null && !string.IsNullOrEmpty(selNode.AccountId) && ( _me == null || selNode.AccountId != _me.id );
            _menuUser = userEligible ? selNode : null;

            // Rename and delete are enabled for admins and for the room's owner; for anyone else
            // they stay visible but disabled.
            bool canManageRooms = IsAdmin || (_me != null && r.owner_id == _me.id);
            if (_miRenameRoom != null) _miRenameRoom.IsEnabled = canManageRooms;
            if (_miDeleteRoom != null) _miDeleteRoom.IsEnabled = canManageRooms;

            var uVis = userEligible ? Visibility.Visible : Visibility.Collapsed;
            if (_sepAdminUser != null) _sepAdminUser.Visibility = uVis;
            // Headers name the selected person when eligible; collapsed items keep the generic
            // "usuário".
            if (_miMoveUser != null) { _miMoveUser.Visibility = uVis; _miMoveUser.Header = "Mover " + (userEligible ? selNode.Label : "usuário") + " para outra sala (administrador)"; }
            if (_miKickUser != null) { _miKickUser.Visibility = uVis; _miKickUser.Header = "Chutar " + (userEligible ? selNode.Label : "usuário") + " do servidor (administrador)"; }
            if (_miBanUser != null) { _miBanUser.Visibility = uVis; _miBanUser.Header = "Banir " + (userEligible ? selNode.Label : "usuário") + " (administrador)"; }
            if (_miResetPwUser != null) { _miResetPwUser.Visibility = uVis; _miResetPwUser.Header = "Redefinir a senha de " + (userEligible ? selNode.Label : "usuário") + " (administrador)"; }

            var menu = _roomsTree.ContextMenu;
            AutomationProperties.SetName(menu, userEligible ? $"Opções de {selNode.Label} e da sala {r.title}" : $"Opções da sala {r.title}");
            menu.PlacementTarget = t;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
            // Focus moves to the first enabled, visible item after the menu has opened, queued at
            // Input priority; if the menu has closed by then, nothing is focused.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!menu.IsOpen) return;
                foreach (var o in menu.Items)
                {
                    if (o is MenuItem mi && mi.IsEnabled && mi.Visibility == Visibility.Visible) { mi.Focus(); break; }
                }
            }));
            // Unsubscribing first keeps a single handler however many times the menu is opened.
            menu.Closed -= OnRoomMenuClosed;
            menu.Closed += OnRoomMenuClosed;
        }

        /// <summary>
        /// Clears the captured room and user at Background priority, after queued input work, so
        /// handlers that run as the menu closes still see them.
        /// </summary>
        private void OnRoomMenuClosed(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _menuRoom = null;
                _menuUser = null;
            }));
        }
        #endregion Setas percorrem as abas

        #region Administração e convites: membros usados acima

        /// <summary>The server client under the name the admin panel uses.</summary>
        private ApiClient _poller => _api;

        /// <summary>The admin panel's list of connected people (OnlineUserRow items) while it is open.</summary>
        private ListBox _lstUsers;

        /// <summary>
        /// Lists the banned e-mails in a dialog where the selected one can be unbanned. Returns the
        /// outcome of loading the list; the dialog opens only when it loaded.
        /// </summary>
        private async Task<ApiResult> ShowBannedEmailsDialogAsync()
        {
            // A null list means the fetch failed; Errors.Last carries that failure back to the
            // admin panel, which reports it.
            var bans = await _poller.FetchBansAsync();
            if (bans == null) return Errors.Last;
            var dlg = CreateStyledDialog("E-mails banidos", 520, 420);
            var panel = new StackPanel { Margin = new Thickness(16) };
            var status = new TextBlock { Text = bans.Count == 0 ? "Nenhum e-mail banido." : bans.Count + " e-mail(s) banido(s).", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);
            var lst = new ListBox { MinHeight = 160, MaxHeight = 240, Margin = new Thickness(0, 0, 0, 12) };
            AutomationProperties.SetName(lst, "E-mails banidos. Delete desbane o selecionado.");
            foreach (var b in bans)
            {
                // Null entries are skipped; label, banner and time are each appended only when
                // present, so an e-mail with a label gives "x@y (label)".
                if (b == null) continue;
                string text = b.email + (string.IsNullOrEmpty(b.label) ? "" : " (" + b.label + ")")
                    + (string.IsNullOrEmpty(b.banned_by) ? "" : ", banido por " + b.banned_by)
                    + (string.IsNullOrEmpty(b.banned_at) ? "" : " em " + b.banned_at);
                var item = new ListBoxItem { Content = text, Tag = b };
                AutomationProperties.SetName(item, text);
                lst.Items.Add(item);
            }
            if (lst.Items.Count > 0) lst.SelectedIndex = 0;
            Func<Task> unban = async () =>
            {
                // The Delete key and the button share this handler, which acts on the selected
                // row.
                var item = lst.SelectedItem as ListBoxItem;
                var ban = item?.Tag as AdminBanDto;
                if (ban == null) { status.Text = "Escolha um e-mail da lista."; Announce(status.Text, true); return; }
                var r = await _poller.UnbanAsync(ban.email);
                status.Text = r.Ok ? ban.email + " foi desbanido e pode entrar de novo." : Errors.MessageFor(r, "Não foi possível desbanir");
                Announce(status.Text, true);
                // On success the row is removed and selection returns to the first remaining row;
                // on failure the row and selection stay as they were.
                if (r.Ok) { lst.Items.Remove(item); if (lst.Items.Count > 0) { lst.SelectedIndex = 0; lst.Focus(); } }
            };
            lst.KeyDown += async (s, e) => { if (e.Key == Key.Delete) { e.Handled = true; await unban(); } };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnUnban = MakeButton("Desbanir selecionado", "default", async (s, e) => await unban());
            btnUnban.Margin = new Thickness(0, 0, 8, 0);
            var btnClose = MakeButton("Fechar (Esc)", "default", (s, e) => dlg.Close());
            btnClose.IsCancel = true;
            actions.Children.Add(btnUnban);
            actions.Children.Add(btnClose);
            panel.Children.Add(status);
            panel.Children.Add(lst);
            panel.Children.Add(actions);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // Focus starts in the list, or on Close when the list is empty.
            dlg.Loaded += (s, e) => { if (lst.Items.Count > 0) lst.Focus(); else btnClose.Focus(); };
            dlg.ShowDialog();
            // Success is returned only after the user closes the dialog, whatever the unban
            // attempts inside it returned.
            return ApiResult.Success();
        }

        /// <summary>The other person of the call being invited into.</summary>
        private sealed class CallPeer
        {
            /// <summary>
            /// Set from the call's other side by TryGetPeopleTarget.
            /// </summary>
            public string AccountId;
            /// <summary>The person's e-mail, filled from the room roster once it is loaded (null when they are not in the room).</summary>
            public string Email;
        }

        /// <summary>
        /// The answered call to invite people into, with its other person. Announces why and gives
        /// nulls when there is no answered call, or no room whose people could be invited.
        /// </summary>
        private (CallDto room, CallPeer call) TryGetPeopleTarget()
        {
            // Refuses with a spoken reason when there is no call, when its state is not
            // "accepted", or when no room has been joined.
            var call = _activeCall;
            if (call == null) { Announce("Nenhuma chamada em andamento.", true); return (null, null); }
            if (call.state != "accepted") { Announce("Convide pessoas depois que a chamada for atendida.", true); return (null, null); }
            if (string.IsNullOrEmpty(_joinedRoomId)) { Announce("Entre em uma sala para convidar quem está nela para a chamada.", true); return (null, null); }
            // The peer is the callee when this account placed the call, otherwise the caller; with
            // no profile loaded it falls back to the caller.
            string peerId = _me != null && call.caller_id == _me.id ? call.callee_id : call.caller_id;
            return (call, new CallPeer { AccountId = peerId });
        }

        /// <summary>Who a line of the call log comes from.</summary>
        private enum ChatParticipant { Self, System }

        /// <summary>The log of the call in progress (its window's status line), or null without a call.</summary>
        private CallSessionLog _session => _activeCall == null ? null : (_callSessionLog ?? (_callSessionLog = new CallSessionLog(this)));
        /// <summary>
        /// Created on the first use of _session while a call is active, and kept after that.
        /// </summary>
        private CallSessionLog _callSessionLog;

        /// <summary>
        /// Writes call messages onto the owner window's call status text; it holds only the owner
        /// reference.
        /// </summary>
        private sealed class CallSessionLog
        {
            private readonly MainWindow _owner;
            public CallSessionLog(MainWindow owner) { _owner = owner; }

            /// <summary>Writes the line on the call window's status line, marking the user's own lines.</summary>
            public void AppendLog(string text, ChatParticipant from)
            {
                // A missing status control or empty text leaves the status unchanged.
                if (_owner._txtCallWinStatus == null || string.IsNullOrEmpty(text)) return;
                // Replaces the status text rather than appending to it, so only the latest line
                // shows; the user's own lines get the "Você: " prefix.
                _owner._txtCallWinStatus.Text = from == ChatParticipant.Self ? "Você: " + text : text;
            }
        }

        #endregion
    }
}
