using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia;

public partial class MainWindow
{
    TabItem BuildRoomsTab()
    {
        var tab = new TabItem { Header = "In\u00edcio (Alt+1)" };

        var roomsGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        _roomsTabGrid = roomsGrid;
        // The tree column gets 0.34 of every 1.34 star units, clamped between 220 and 360. For
        // example, a 1200 px grid minus the 12 px gap leaves 1188 px, which gives about 301 px to
        // the tree.
        roomsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.34, GridUnitType.Star), MinWidth = 220, MaxWidth = 360 });
        // A fixed 12 px gutter separates the two cards.
        roomsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        roomsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // === Esquerda: árvore TeamTalk (Início) ===
        var treeCard = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(12), Tag = "card" };
        var treePanel = new DockPanel();

        var treeHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var btnNewRoom = MakeButton("+ Criar Sala", "primary", (_, _) => ShowCreateRoomDialog());
        _btnNewRoom = btnNewRoom;
        DockPanel.SetDock(btnNewRoom, Dock.Right);
        var treeTitle = new TextBlock { Text = "\u00c1rvore de Salas", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        treeTitle.Tag = "h2";
        // The button is docked right and added first, so the title, as the last child, fills the
        // remaining width.
        treeHeader.Children.Add(btnNewRoom);
        treeHeader.Children.Add(treeTitle);
        DockPanel.SetDock(treeHeader, Dock.Top);
        treePanel.Children.Add(treeHeader);

        var treeHint = new TextBlock { Text = "Setas Cima/Baixo percorrem, Seta Direita expande usu\u00e1rios, E ou Enter entra na sala, R sai da sala, F2 renomeia, Delete exclui, tecla Aplica\u00e7\u00f5es abre as op\u00e7\u00f5es da sala.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        treeHint.Tag = "muted";
        DockPanel.SetDock(treeHint, Dock.Top);
        treePanel.Children.Add(treeHint);

        _roomsTree = new TreeView { BorderThickness = new Thickness(2), Padding = new Thickness(4) };
        // Pro leitor de tela: a árvore é um único ponto de Tab onde as setas navegam dentro dela.
        AutomationProperties.SetName(_roomsTree, "Árvore de Salas de Voz");
        // Contained keeps arrow-key focus movement inside the tree instead of letting it leave at
        // the ends.
        KeyboardNavigation.SetDirectionalNavigation(_roomsTree, KeyboardNavigationMode.Contained);
        // Once makes the whole tree a single Tab stop. Tab enters it and the next Tab leaves it.
        KeyboardNavigation.SetTabNavigation(_roomsTree, KeyboardNavigationMode.Once);

        // Menu de contexto das salas: entrar, sair, renomear, excluir e áudio da sala.
        var treeContext = new ContextMenu();
        var miEnterRoom = new MenuItem { Header = "Entrar na sala (E)" };
        // A null result means the join did not happen, and focus stays where it was.
        miEnterRoom.Click += async (_, _) => { var m = await TryJoinSelectedRoomAsync(); if (m != null) FocusRoomDialog(m); };
        var miLeaveRoom = new MenuItem { Header = "Sair da sala (R)" };
        // Focus moves to room creation only when leaving succeeded.
        miLeaveRoom.Click += async (_, _) => { if (await TryLeaveSelectedRoomAsync()) FocusRoomCreation(); };
        var miRenameRoom = new MenuItem { Header = "Renomear sala (F2)" };
        miRenameRoom.Click += (_, _) => { var r = MenuRoom(); if (r != null) ShowRenameRoomDialog(r); };
        var miDeleteRoom = new MenuItem { Header = "Excluir sala (Delete)" };
        miDeleteRoom.Click += (_, _) => { var r = MenuRoom(); if (r != null) _ = DeleteRoomAsync(r); };
        var miRoomAudio = new MenuItem { Header = "Áudio da sala (qualidade, como no TeamTalk)" };
        miRoomAudio.Click += (_, _) => { var r = MenuRoom(); if (r != null) ShowRoomAudioDialog(r); };
        var miRoomQuality = new MenuItem { Header = "Qualidade real da voz (medir agora)" };
        miRoomQuality.Click += async (_, _) => await RefreshVoiceQualityAsync(noticeOnFault: true);
        _miRenameRoom = miRenameRoom;
        _miDeleteRoom = miDeleteRoom;
        _miEnterRoom = miEnterRoom;
        _miLeaveRoom = miLeaveRoom;
        // Ações de administrador do servidor no menu da sala/usuário selecionado (TeamTalk):
        // mover, chutar, banir — o botão Administração continua disponível com anúncios/desbanir.
        _miMoveUser = new MenuItem { Header = "Mover usuário para outra sala (administrador)" };
        _miMoveUser.Click += (_, _) => { if (_menuUser != null) ShowMoveUserDialog(_menuUser.AccountId, null, _menuUser.Label); };
        _miKickUser = new MenuItem { Header = "Chutar usuário do servidor (administrador)" };
        _miKickUser.Click += async (_, _) =>
        {
            // The kick request carries the selected room's id, so both a menu user and a selected
            // room are required.
            if (_menuUser == null || _selectedRoom == null) return;
            // The user is taken before the request: the menu's closing clears _menuUser meanwhile.
            var user = _menuUser;
            // Kicking yourself is rejected here, before any request is sent.
            if (IsSelf(user.AccountId)) { SetStatus("Você não pode se chutar do servidor."); return; }
            // The reason is always sent as an empty string from this menu item.
            var (ok, err) = await ApiReasonAsync(() => _api.AdminKickAsync(null, user.AccountId));
            // On failure the status shows the error text returned by ApiReasonAsync.
            SetStatus(ok ? $"{user.Label} chutado do servidor." : "Falha ao chutar: " + err);
        };
        _miBanUser = new MenuItem { Header = "Banir usuário (administrador)" };
        _miBanUser.Click += (_, _) => { if (_menuUser != null) ConfirmAdminBan(null, _menuUser.AccountId, _menuUser.Label); };
        _miResetPwUser = new MenuItem { Header = "Redefinir senha do usuário (administrador)" };
        _miResetPwUser.Click += Admin_Resetpw_Click;
        treeContext.Items.Add(miEnterRoom);
        treeContext.Items.Add(miLeaveRoom);
        treeContext.Items.Add(new Separator());
        treeContext.Items.Add(miRenameRoom);
        treeContext.Items.Add(miDeleteRoom);
        treeContext.Items.Add(miRoomAudio);
        treeContext.Items.Add(miRoomQuality);
        _sepAdminUser = new Separator();
        treeContext.Items.Add(_sepAdminUser);
        treeContext.Items.Add(_miMoveUser);
        treeContext.Items.Add(_miKickUser);
        treeContext.Items.Add(_miBanUser);
        treeContext.Items.Add(_miResetPwUser);
        _roomsTree.ContextMenu = treeContext;
        // A tecla Aplicações abre o menu de opções da sala em vez do menu padrão.
        _roomsTree.ContextMenuOpening += (_, e) =>
        {
            // Marking the event handled suppresses the default menu, so the room options menu
            // opened here is the only one shown, whether it was triggered by mouse or by the
            // Applications key.
            e.Handled = true;
            OpenRoomOptionsMenu();
        };
        _roomsTree.GotKeyboardFocus += (_, e) =>
        {
            // This only fires when the tree itself takes focus, not one of its items. It then
            // hands focus to an item so the screen reader announces a room rather than the bare
            // tree. An empty tree keeps focus on itself.
            if (ReferenceEquals(e.NewFocus, _roomsTree) && _roomsTree.Items.Count > 0)
            {
                var first = CurrentTreeFocusTarget();
                if (first != null)
                {
                    // The item is selected before it is focused, so the focused item and the
                    // selected item always match.
                    RunAllowedFocusChange(() =>
                    {
                        // The guard avoids setting IsSelected again when it is already true, so no
                        // extra selection change is raised for an item that was already selected.
                        if (!first.IsSelected)
                            first.IsSelected = true;
                        first.Focus();
                    });
                }
            }
        };
        // The voice packet key announcement runs and is awaited before tree navigation, so it is
        // spoken ahead of whatever the navigation itself announces.
        _roomsTree.PreviewKeyDown += async (_, e) =>
        {
            await AnnounceVoicePacketKeyAsync(e);
            await HandleTreeNavKeyAsync(e);
        };
        // Setas não rolam a árvore mesmo se algum caminho de foco escapar do HandleTreeNavKeyAsync.
        _roomsTree.KeyDown += (_, e) =>
        {
            // KeyDown runs after PreviewKeyDown. Consuming the arrow keys here stops the
            // TreeView's built-in handling, which would otherwise scroll or expand and collapse
            // items.
            if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Left || e.Key == Key.Right)
                e.Handled = true;
        };
        // Um duplo clique no item da sala entra na sala.
        _roomsTree.MouseDoubleClick += async (_, _) =>
        {
            // The hit usually lands on text or a border inside the item. Walking up the visual
            // parents finds the enclosing TreeViewItem. A click on empty space ends with null.
            var hit = VisualTreeHelper.HitTest(_roomsTree, Mouse.GetPosition(_roomsTree))?.VisualHit;
            while (hit != null && hit is not TreeViewItem) hit = VisualTreeHelper.GetParent(hit);
            // Double-clicks on empty space, on non-room data or on nodes without a Room are
            // ignored.
            if (hit is not TreeViewItem item || (item.Tag as RoomDto ?? (item.Tag as RoomUserNode)?.Room) is not RoomDto room) return;
            _audio.PlayEarconFireAndForget("treeNav");
            // The clicked room's id is passed explicitly, so that room is joined even if the
            // selection has not moved to it yet.
            var mt = await TryJoinSelectedRoomAsync(preferredRoomId: room.id);
            if (mt != null) FocusRoomDialog(mt);
        };

        // The player container is not focusable, so Tab skips the wrapper and goes straight to its
        // content.
        _roomPlayer = new ContentControl { Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };

        var treeAndPlayer = new Grid();
        // The tree takes all remaining height, and the player row sizes to its content below it.
        treeAndPlayer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        treeAndPlayer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_roomsTree, 0);
        Grid.SetRow(_roomPlayer, 1);
        treeAndPlayer.Children.Add(_roomsTree);
        treeAndPlayer.Children.Add(_roomPlayer);
        treePanel.Children.Add(treeAndPlayer);

        treeCard.Child = treePanel;
        Grid.SetColumn(treeCard, 0);
        roomsGrid.Children.Add(treeCard);

        // === Direita: cabeçalho da sala ativa, painel de mídia e mensagens da sala ===
        var jamCard = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(12), Tag = "card" };
        var jamPanel = new DockPanel();

        var headerBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        _txtCodecBadge = new TextBlock { Text = "Opus 24 kbps", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold };
        DockPanel.SetDock(_txtCodecBadge, Dock.Right);
        var headerStack = new StackPanel();
        _txtActiveRoomTitle = new TextBlock { Text = "Nenhuma sala selecionada", FontWeight = FontWeights.Bold };
        _txtActiveRoomTitle.Tag = "h2";
        _txtActiveRoomMeta = new TextBlock { Text = "Selecione uma sala e entre nela para conversar." };
        _txtActiveRoomMeta.Tag = "muted";
        headerStack.Children.Add(_txtActiveRoomTitle);
        headerStack.Children.Add(_txtActiveRoomMeta);
        headerBar.Children.Add(_txtCodecBadge);
        headerBar.Children.Add(headerStack);
        DockPanel.SetDock(headerBar, Dock.Top);
        jamPanel.Children.Add(headerBar);
        DockPanel headerBody = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // headerBody is the last child of jamPanel, so it fills all space below the header bar.
        jamPanel.Children.Add(headerBody);

        // === Painel de mídia ===
        var mediaCard = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2), Padding = new Thickness(10), Tag = "surfaceAlt", Margin = new Thickness(0, 0, 0, 10) };
        var mediaStack = new StackPanel();

        var mediaRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        _btnConnectVoice = MakeButton("Conectar Voz ao Vivo (LiveKit)", "success", async (_, _) => await ToggleLiveKitVoiceAsync());
        _btnConnectVoice.Margin = new Thickness(0, 0, 8, 6);
        // The voice button starts collapsed and takes no space in the wrap panel until it is made
        // visible.
        _btnConnectVoice.Visibility = Visibility.Collapsed;
        _btnLiveMic = MakeButton("Ativar microfone (Ctrl+M)", "default", async (_, _) => await TestLiveVoiceAsync());
        // The mic button stays disabled until something enables it; at startup there is no live
        // voice to toggle.
        _btnLiveMic.IsEnabled = false;
        _btnLiveMic.Margin = new Thickness(0, 0, 8, 6);
        AutomationProperties.SetName(_btnLiveMic, "Ativar ou desativar microfone contínuo na sala, atalho Ctrl mais M");
        mediaRow.Children.Add(_btnConnectVoice);
        mediaRow.Children.Add(_btnLiveMic);
        var btnYtJam = MakeButton("Música do YouTube", "default", (_, _) => FocusRoomMusic());
        AutomationProperties.SetName(btnYtJam, "Música do YouTube: abre a janela da música da sala. Esc fecha a janela.");
        btnYtJam.Margin = new Thickness(0, 0, 8, 6);
        mediaRow.Children.Add(btnYtJam);
        // Administração do servidor: anúncio para todos, chutar e banir pessoas.
        _btnAdmin = MakeButton("Administração do servidor", "default", (_, _) => ShowAdminDialog());
        _btnAdmin.Margin = new Thickness(0, 0, 8, 6);
        // The admin button starts collapsed, so it occupies no space until it is shown.
        _btnAdmin.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_btnAdmin, "Administração do servidor: anúncio para todos, chutar, banir, desbanir e mover pessoas");
        mediaRow.Children.Add(_btnAdmin);

        mediaStack.Children.Add(mediaRow);

        // Timer de gravação como no TeamTalk — 00:00 durante a captura, junto do nível de voz.
        var recRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _txtRecTimer = new TextBlock { Text = "00:00", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(_txtRecTimer, Dock.Left);
        var micMeterStack = new StackPanel();
        _txtMicLevel = new TextBlock { Text = "N\u00edvel de Voz: Aguardando microfone" };
        _txtMicLevel.Tag = "muted";
        // The meter range is 0 to 100, so level values must be scaled into that range.
        _barMicLevel = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 14, Margin = new Thickness(0, 3, 0, 0) };
        AutomationProperties.SetName(_barMicLevel, "N\u00edvel do microfone");
        micMeterStack.Children.Add(_txtMicLevel);
        micMeterStack.Children.Add(_barMicLevel);
        recRow.Children.Add(_txtRecTimer);
        recRow.Children.Add(micMeterStack);
        mediaStack.Children.Add(recRow);

        mediaCard.Child = mediaStack;
        DockPanel.SetDock(mediaCard, Dock.Top);
        headerBody.Children.Add(mediaCard);

        var roomAudioHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        _txtRoomAudioCount = new TextBlock { Text = "0 grava\u00e7\u00f5es", VerticalAlignment = VerticalAlignment.Center };
        _txtRoomAudioCount.Tag = "muted";
        DockPanel.SetDock(_txtRoomAudioCount, Dock.Right);
        var feedTitle = new TextBlock { Text = "Mensagens da sala", FontWeight = FontWeights.Bold };
        feedTitle.Tag = "h2";
        // The count docks right, so it goes in before the title that fills the rest.
        roomAudioHeader.Children.Add(_txtRoomAudioCount);
        roomAudioHeader.Children.Add(feedTitle);
        headerBody.Children.Add(roomAudioHeader);
        DockPanel.SetDock(roomAudioHeader, Dock.Top);

        var roomFeedGrid = new Grid();
        // The message list takes the remaining height, and the chat bar below it sizes to its
        // content.
        roomFeedGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        roomFeedGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A virtualized list keeps long message histories from creating one element per message.
        _lstRoomFeed = CreateVirtualizedFeedList(_roomFeed, "Mensagens da sala");
        Grid.SetRow(_lstRoomFeed, 0);
        roomFeedGrid.Children.Add(_lstRoomFeed);

        var roomChatBar = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        roomChatBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        roomChatBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        roomChatBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        roomChatBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtRoomChatInput = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetName(_txtRoomChatInput, "Mensagem de texto para a sala ativa");
        _txtRoomChatInput.KeyDown += async (_, e) =>
        {
            // Enter sends the message instead of being handled by the TextBox. Marking it handled
            // stops further processing of the key.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await SendRoomChatAsync();
            }
        };
        Grid.SetColumn(_txtRoomChatInput, 0);
        var roomSendBtn = MakeButton("Enviar na sala", "primary", async (_, _) => await SendRoomChatAsync());
        roomSendBtn.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(roomSendBtn, 1);
        _btnSendRoomChat = roomSendBtn;
        // Sends a picked audio file to the room, with the typed text as its caption.
        _btnAttachRoomMedia = MakeButton("Enviar áudio", "default", async (_, _) => await PickAndSendRoomMediaAsync());
        AutomationProperties.SetName(_btnAttachRoomMedia, "Enviar arquivo de áudio na sala, com o texto digitado como legenda");
        _btnAttachRoomMedia.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(_btnAttachRoomMedia, 2);
        roomChatBar.Children.Add(_btnAttachRoomMedia);
        roomChatBar.Children.Add(_txtRoomChatInput);
        roomChatBar.Children.Add(roomSendBtn);
        // Clears the joined room's chat for this user only, after confirming.
        var btnClearRoom = MakeButton("Limpar chat da sala", "default", BtnClearRoom_Click);
        Grid.SetColumn(btnClearRoom, 3);
        roomChatBar.Children.Add(btnClearRoom);
        Grid.SetRow(roomChatBar, 1);
        roomFeedGrid.Children.Add(roomChatBar);

        // The feed grid is added last, so it fills the space under the media card and the feed
        // header.
        headerBody.Children.Add(roomFeedGrid);

        jamCard.Child = jamPanel;
        Grid.SetColumn(jamCard, 2);
        roomsGrid.Children.Add(jamCard);

        tab.Content = roomsGrid;
        return tab;
    }

    // ---------- Ações da árvore de salas ----------

    /// <summary>The room the tree's options menu acts on: the pinned menu room or the selection.</summary>
    private RoomDto _selectedRoom => MenuRoom();

    private bool IsSelf(string accountId) => _me != null && !string.IsNullOrEmpty(accountId) && accountId == _me.id;

    /// <summary>Shows the result of a room-tree action: spoken at once and written under the room title.</summary>
    private void SetStatus(string text)
    {
        if (_txtActiveRoomMeta != null) _txtActiveRoomMeta.Text = text;
        Announce(text, true);
    }

    /// <summary>Runs a server call and gives (true, null), or (false, the reason) when it failed.</summary>
    private static async Task<(bool ok, string err)> ApiReasonAsync(Func<Task> call)
    {
        try
        {
            await call();
            return (true, null);
        }
        catch (ApiException ex) { return (false, ex.Message); }
        catch (HttpRequestException) { return (false, "sem resposta do servidor. Verifique a rede e tente novamente."); }
        catch (TaskCanceledException) { return (false, "sem resposta do servidor. Verifique a rede e tente novamente."); }
    }

    /// <summary>
    /// Enters the room with the given id, or else the room of the tree's menu or selection, and
    /// returns it once joined; null when there is no room or the join did not happen (cancelled
    /// password, refusal, error).
    /// </summary>
    private async Task<RoomDto> TryJoinSelectedRoomAsync(string preferredRoomId = null)
    {
        RoomDto room = null;
        if (!string.IsNullOrEmpty(preferredRoomId))
            foreach (var r in _rooms) if (r != null && r.id == preferredRoomId) { room = r; break; }
        room ??= MenuRoom();
        if (room == null)
        {
            Announce(_rooms.Count == 0 ? "Nenhuma sala criada. Use o botão Criar Sala para criar a primeira." : "Escolha uma sala na árvore primeiro.", true);
            return null;
        }
        await EnterRoomAndConnectAsync(room);
        return _joinedRoomId == room.id ? room : null;
    }

    /// <summary>Puts focus in the joined room's conversation: its message box, or its message list.</summary>
    private void FocusRoomDialog(RoomDto room)
    {
        if (room == null) return;
        if (_txtRoomChatInput != null && _txtRoomChatInput.IsVisible && _txtRoomChatInput.IsEnabled) _txtRoomChatInput.Focus();
        else _lstRoomFeed?.Focus();
    }

    /// <summary>Leaves the room the user is in; true when they are out of it afterwards.</summary>
    private async Task<bool> TryLeaveSelectedRoomAsync()
    {
        if (!_voiceConnected && string.IsNullOrEmpty(_joinedRoomId))
        {
            Announce("Você não está conectado em nenhuma sala no momento.");
            return false;
        }
        await LeaveCurrentRoomAsync();
        return !_voiceConnected && string.IsNullOrEmpty(_joinedRoomId);
    }

    /// <summary>After leaving a room, focus goes to the button that creates rooms.</summary>
    private void FocusRoomCreation()
    {
        if (_btnNewRoom != null && _btnNewRoom.IsVisible) _btnNewRoom.Focus();
        else _roomsTree?.Focus();
    }

    /// <summary>
    /// Measures and announces the real voice quality. Without a voice connection it says so
    /// only when noticeOnFault is set (a user's request); otherwise it stays quiet.
    /// </summary>
    private async Task RefreshVoiceQualityAsync(bool noticeOnFault = false)
    {
        if (!_voiceConnected && !noticeOnFault) return;
        await AnnounceRealVoiceQualityAsync();
    }

    /// <summary>
    /// Q (without modifiers) in the rooms tree measures the voice now and speaks its real quality
    /// (codec, bitrate, packets); the key is consumed so the tree does not search by letter.
    /// </summary>
    private async Task AnnounceVoicePacketKeyAsync(KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Q || Keyboard.Modifiers != ModifierKeys.None) return;
        e.Handled = true;
        await RefreshVoiceQualityAsync(noticeOnFault: true);
    }

    /// <summary>
    /// The rooms tree's keys: E, Enter or Space enters the selected room, R leaves the room,
    /// F2 renames and Delete deletes the selected room (RoomsTree_PreviewKeyDown). Keys already
    /// handled are left alone.
    /// </summary>
    private Task HandleTreeNavKeyAsync(KeyEventArgs e)
    {
        if (!e.Handled) RoomsTree_PreviewKeyDown(_roomsTree, e);
        return Task.CompletedTask;
    }

    /// <summary>Connects or disconnects the live voice of the selected room.</summary>
    private Task ToggleLiveKitVoiceAsync() => ToggleVoiceConnectionAsync();

    /// <summary>Opens or closes the continuous microphone in the room (Ctrl+M).</summary>
    private Task TestLiveVoiceAsync() => ToggleLiveMicAsync();
}
