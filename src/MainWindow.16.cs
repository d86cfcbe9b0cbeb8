/*
 * Handles the conversation window's actions that run on key or click: forwarding a message to a
 * chosen profile, searching the active conversation, uploading and downloading attachments, and
 * Ctrl+digit effect hotkeys. Each reports its outcome as a spoken announcement and usually an
 * earcon, and catches its own exceptions so failures become messages. The upload path captures the
 * active conversation id up front and adds the result to the feed only if that conversation is
 * still open. Uploads register with AudioCacheStore so that a second upload of the same kind is
 * refused until the first one is disposed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace QuaroNia;

public partial class MainWindow : Window
{
    private async Task DoForwardToAsync(MessageDto m, Window dlg, ListBox list)
    {
        // With no selection, or a Tag that is not a ProfileDto, this returns silently and the
        // dialog stays open.
        if (list.SelectedItem is not ListBoxItem pi || pi.Tag is not ProfileDto prof) return;
        try
        {
            await _api.ForwardMessageAsync(m.id, prof.id);
            // The dialog closes only after the forward succeeds, so on failure it stays open for
            // another attempt.
            dlg.Close();
            _audio.PlayEarconFireAndForget("msgSent");
            Announce($"Mensagem encaminhada para {prof.username}.", false);
        }
        catch (Exception ex) { Announce("Não foi possível encaminhar: " + ex.Message, true); }
    }

    private static async void RunOnEnter(KeyEventArgs e, Func<Task> run)
    {
        if (e.Key != Key.Return) return;
        // Marking the event handled before awaiting stops Return from reaching other handlers
        // while the task runs.
        e.Handled = true;
        await run();
    }
    private static async void RunOnClick(Func<Task> run)
    {
        await run();
    }

    // ── Messages search ──
    private async Task DoSearchMessagesAsync(TextBox q, TextBlock status, ListBox results)
    {
        var txt = q.Text.Trim();
        // Queries shorter than two characters after trimming never reach the server.
        if (txt.Length < 2) { status.Text = "Digite pelo menos 2 letras."; return; }
        try
        {
            var found = await _api.SearchMessagesAsync(_activeContactId, txt);
            // Old results are cleared only after the search returns, so a failed search leaves the
            // previous list in place.
            results.Items.Clear();
            foreach (var m in found)
            {
                var title = $"{ResolveUserName(m.sender_id)}, {ShortTime(m.created_at)}: {Short(m.text, 160)}";
                var it = new ListBoxItem { Content = title, Tag = m, Padding = new Thickness(8) };
                // Gives the item's full title to screen readers as its automation name.
                AutomationProperties.SetName(it, title);
                results.Items.Add(it);
            }
            status.Text = found.Count == 0 ? "Nada encontrado." : $"{found.Count} resultado(s). Desça com Tab até a lista.";
        }
        catch (Exception ex) { status.Text = "Erro na busca: " + ex.Message; }
    }
    private void MsgSearchKey(Window dlg, ListBox results, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        // Return with no message selected is left unhandled and the dialog stays open.
        if (results.SelectedItem is not ListBoxItem li || li.Tag is not MessageDto m) return;
        e.Handled = true; dlg.Close(); SelectFeedMessage(m.id);
    }

    private async Task AttachFileAsync(string filter)
    {
        if (string.IsNullOrEmpty(_activeContactId)) { Announce("Abra uma conversa primeiro.", true); return; }
        // At most one upload per conversation and kind (audio or other) is allowed, keyed on the
        // filter being "audio".
        if (AudioCacheStore.HasActiveUploadFor(_activeContactId, filter == "audio"))
        {
            Announce("Já existe um envio em andamento. Aguarde terminar antes de escolher outro arquivo.");
            return;
        }
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = filter,
            Title = "Escolher arquivo para enviar a " + _activeContactName + " (até 300 MB)",
        };
        if (dlg.ShowDialog(this) != true) return;
        var fi = new FileInfo(dlg.FileName);
        long fileSize;
        // Reading Length throws if the file has vanished; that case is treated as zero bytes and
        // refused like an empty file.
        try { fileSize = fi.Length; }
        catch { fileSize = 0L; }
        if (fileSize == 0L)
        {
            Announce("Não foi possível ler o arquivo escolhido.");
            return;
        }
        if (fi.Length > 300L * 1024 * 1024) { _audio.PlayEarconFireAndForget("error"); Announce("O arquivo passa de 300 MB.", true); return; }
        // The conversation id is captured so that switching chats mid-upload does not change the
        // target.
        var convo = _activeContactId!;
        int? rid = _replyTo?.id;
        Announce("Enviando " + fi.Name + "...");
        int lastStep = -1;
        Action<int> progress = pct =>
        {
            // Announcements come at most once per quarter band, and 100% is left to the completion
            // message. For reports 0, 12, 30, 60, 100: 0 consumes band 0 silently, 12 is skipped,
            // 30 and 60 are announced.
            var step = pct / 25;
            if (step == lastStep || pct >= 100) return;
            lastStep = step;
            Dispatcher.BeginInvoke(new Action(() => { if (pct > 0) Announce("Enviando: " + pct + "%."); }));
        };
        // Disposed in finally, so the check above clears even on failure or a null result.
        IDisposable upload = AudioCacheStore.BeginSenderUpload(convo, filter == "audio", dlg.FileName);
        try
        {
            var m = await _api.UploadFileAsync(convo, dlg.FileName, rid, progress);
            if (m == null)
            {
                Announce("O servidor confirmou o envio sem devolver os dados da mensagem.");
                return;
            }
            // The entry is added only if the same conversation is still open, and _lastDmMsgId
            // stays the highest id seen.
            if (convo == _activeContactId) { SetReplyTo(null); if (m.id > _lastDmMsgId) _lastDmMsgId = m.id; AddDmTextEntry(m); }
            _audio.PlayEarconFireAndForget("msgSent");
            Announce("Arquivo " + fi.Name + " enviado.", false);
        }
        catch (Exception ex) { _audio.PlayEarconFireAndForget("error"); Announce("Não foi possível enviar o arquivo: " + ex.Message, true); }
        finally
        {
            upload.Dispose();
        }
    }

    private async Task SaveFileAsync(MessageDto m)
    {
        if (m.file == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Salvar " + m.file.name,
            FileName = m.file.name,
            InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        };
        if (dlg.ShowDialog(this) != true) return;
        // When the current user is the receiver, the announcement says the file was removed from
        // the server and the feed is reloaded.
        bool temp = _me != null && m.receiver_id == _me.id;
        Announce("Baixando " + m.file.name + "...");
        int lastStep = -1;
        Action<int> progress = pct =>
        {
            var step = pct / 25;
            if (step == lastStep || pct >= 100) return;
            lastStep = step;
            Dispatcher.BeginInvoke(new Action(() => { if (pct > 0) Announce("Baixando: " + pct + "%."); }));
        };
        try
        {
            await _api.DownloadFileAsync(m.file.id, dlg.FileName, progress);
            _audio.PlayEarconFireAndForget("newMsg");
            Announce("Arquivo salvo em " + dlg.FileName + "." + (temp ? " Ele foi apagado do servidor." : ""), true);
            if (temp) await ReloadDmInPlaceAsync();
        }
        catch (Exception ex) { _audio.PlayEarconFireAndForget("error"); Announce("Não foi possível baixar: " + ex.Message, true); }
    }

    private async void EffectHotkey_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        var key = e.Key;
        int n;
        if (key >= Key.D0 && key <= Key.D9) n = key - Key.D0;
        else if (key >= Key.NumPad0 && key <= Key.NumPad9) n = key - Key.NumPad0;
        else return;
        // Handled is set before the repeat check, so a held key is swallowed without retriggering.
        e.Handled = true;
        if (e.IsRepeat) return;
        // Ctrl+1 to Ctrl+9 map to effect indexes 0 to 8.
        if (n > 0) { await TriggerEffectAsync(n - 1); return; }
        // The unsigned difference stays correct across Timestamp wraparound. For taps at 1000 and
        // 1300 the gap is 300, which is at most 400, so the second tap means stop. Clearing the
        // stored time makes a third tap start over as a pause.
        bool doubleTap = _lastEffectZero.HasValue && (uint)(e.Timestamp - _lastEffectZero.Value) <= 400u;
        if (doubleTap) _lastEffectZero = null; else _lastEffectZero = e.Timestamp;
        await ControlEffectAsync(doubleTap ? "stop" : "pause");
    }
}
