/*
 * Builds the private-messages tab and the push-to-talk tab in code and wires their controls to the
 * window's contact, call, recording and PTT routines. The messages tab has a contact column
 * (search box, two filters, a virtualized list) and a conversation column (header actions, a call
 * banner, the message feed and a composer). The PTT tab has a contact list and a hold-to-talk
 * button. Controls are stored in window fields, and the handlers wired here read those fields. The
 * PTT list's selection handler keeps _pttContactId and _pttContactName current for PttIdleText and
 * the press and release handlers, which share mouse capture and the _pttLiveActive,
 * _pttWaitingFloor, _pttLiveKeyHeld and _pttLiveToggleMode flags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private TabItem BuildDmsTab()
        {
            var tab=new TabItem{Header="Mensagens (Alt+2)"};
            var grid=new Grid{Margin=new Thickness(0,8,0,0)};
            // Contacts get 0.58 star against the conversation's 1 star, clamped to 218–390 px,
            // with a 1 px divider between them. At 1000 px the left column gets about
            // 999×0.58/1.58 ≈ 367 px. At 1500 px it would be about 550 px and is clamped to 390.
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(.58,GridUnitType.Star),MinWidth=218,MaxWidth=390});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1)});
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Esquerda — conversas + listas. Direita — chamadas + chat/anexos.
            var left=new Border{Tag="card",CornerRadius=new CornerRadius(10,0,0,10),BorderThickness=new Thickness(1),Padding=new Thickness(10)};
            var leftDock=new DockPanel();
            var titleRow=new DockPanel{Margin=new Thickness(0,0,0,8)};
            var leftTitle=new TextBlock{Text="Mensagens",Tag="h2",FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center};
            // Starting a new chat checks the "Tudo" filter and moves focus to the search box with
            // its text selected, so typing replaces the previous query.
            var newChat=MakeButton("Nova conversa","success",(s,e)=>{_dmAll.IsChecked=true;_txtContactSearch.Focus();_txtContactSearch.SelectAll();});
            DmIcon(newChat,"\uE710","Pesquisar contato para nova conversa");
            // The button is docked right and added before the title, so the title, as the
            // DockPanel's last child, fills the remaining width.
            DockPanel.SetDock(newChat,Dock.Right);
            titleRow.Children.Add(newChat);
            titleRow.Children.Add(leftTitle);
            DockPanel.SetDock(titleRow,Dock.Top);leftDock.Children.Add(titleRow);
            var search=new Grid{Margin=new Thickness(0,0,0,8)};search.ColumnDefinitions.Add(new ColumnDefinition());search.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            // The search query is capped at 33 characters. Enter runs the same search as the
            // Buscar button.
            _txtContactSearch=new TextBox{MinHeight=40,Padding=new Thickness(6),MaxLength=33,VerticalContentAlignment=VerticalAlignment.Center};
            System.Windows.Automation.AutomationProperties.SetName(_txtContactSearch,"Buscar contato por nome de usuário");
            // Marking Enter handled before awaiting the search stops the key from being processed
            // further while the contacts load.
            _txtContactSearch.KeyDown+=async(s,e)=>{if(e.Key==System.Windows.Input.Key.Enter){e.Handled=true;await SearchContact();}};
            search.Children.Add(DmWatermark(_txtContactSearch,"Pesquisar contato"));
            var btnSearch=MakeButton("Buscar","default",async(s,e)=>await SearchContact());
            DmIcon(btnSearch,"\uE721","Buscar contato");
            Grid.SetColumn(btnSearch,1);search.Children.Add(btnSearch);
            DockPanel.SetDock(search,Dock.Top);leftDock.Children.Add(search);
            var filters=new WrapPanel{Margin=new Thickness(0,0,0,8)};
            // "Tudo" starts checked, so the list opens on the full filter.
            _dmAll=DmFilter("Tudo");_dmUnread=DmFilter("Não lidas");_dmAll.IsChecked=true;
            filters.Children.Add(_dmAll);filters.Children.Add(_dmUnread);
            DockPanel.SetDock(filters,Dock.Top);leftDock.Children.Add(filters);
            _lstContacts=new ListBox{BorderThickness=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch};
            ScrollViewer.SetHorizontalScrollBarVisibility(_lstContacts,ScrollBarVisibility.Disabled);
            VirtualizingPanel.SetIsVirtualizing(_lstContacts,true);
            // Recycling reuses item containers while scrolling, so a ListBoxItem can carry a
            // different contact after a scroll. Selection handlers read the Tag at the moment they
            // run.
            VirtualizingPanel.SetVirtualizationMode(_lstContacts,VirtualizationMode.Recycling);
            System.Windows.Automation.AutomationProperties.SetName(_lstContacts,"Lista de contatos. Use as setas para navegar e pressione Enter para abrir a conversa.");
            // PreviewKeyDown catches Enter and Space before the ListBox handles them itself, so
            // either key opens the selected conversation.
            _lstContacts.PreviewKeyDown+=async(s,e)=>{
                if(e.Key==System.Windows.Input.Key.Enter||e.Key==System.Windows.Input.Key.Space){e.Handled=true;await OpenSelectedContact();}
            };
            _lstContacts.PreviewMouseLeftButtonUp+=async(sender,e)=>{
                // A conversation opens only when the released click lies inside a ListBoxItem.
                // Clicks on empty space or on the scroll bar have no item ancestor and do nothing.
                if(e.OriginalSource is DependencyObject source && FindVisualParentOfType<ListBoxItem>(source)!=null)
                    await OpenSelectedContact();
            };
            // Added last, the contact list fills the space left under the title, search and filter
            // rows.
            leftDock.Children.Add(_lstContacts);
            left.Child=leftDock;Grid.SetColumn(left,0);grid.Children.Add(left);

            var right=new Border{CornerRadius=new CornerRadius(0,10,10,0),BorderThickness=new Thickness(1),Padding=new Thickness(10),Tag="card"};
            var dock=new DockPanel();
            var conversationHead=new DockPanel{Margin=new Thickness(0,0,0,8)};
            _btnStartCall=MakeButton("Chamada de voz","success",async(s,e)=>await StartDmCallAsync(false));
            // Both call buttons start collapsed, and the voice button also starts disabled.
            _btnStartCall.IsEnabled=false;_btnStartCall.Visibility=Visibility.Collapsed;
            DockPanel.SetDock(_btnStartCall,Dock.Right);
            _btnStartVideoCall=MakeButton("Chamada de vídeo","success",async(s,e)=>await StartDmCallAsync(true));
            _btnStartVideoCall.Margin=new Thickness(0,0,8,0);_btnStartVideoCall.Visibility=Visibility.Collapsed;
            DockPanel.SetDock(_btnStartVideoCall,Dock.Right);
            DmIcon(_btnStartCall,"\uE717","Chamada de voz");
            DmIcon(_btnStartVideoCall,"\uE714","Chamada de vídeo");
            var dmSearchButton=MakeButton(DmSearchLabel,"default",(s,e)=>ShowDmSearchDialog());
            DmIcon(dmSearchButton,"\uE721",DmSearchLabel);
            _dmInitial=new TextBlock{Text="•"};
            var dmAvatar=DmAvatar(_dmInitial);
            DockPanel.SetDock(dmAvatar,Dock.Left);
            var dmText=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            _txtDmTitle=new TextBlock{Text="Nenhuma conversa aberta",FontWeight=FontWeights.Bold,TextTrimming=TextTrimming.CharacterEllipsis};_txtDmTitle.Tag="h2";
            _txtDmStatus=new TextBlock{Text="Selecione um contato para conversar",TextTrimming=TextTrimming.CharacterEllipsis};_txtDmStatus.Tag="muted";
            dmText.Children.Add(_txtDmTitle);dmText.Children.Add(_txtDmStatus);
            var actions=new Grid{Margin=new Thickness(0,0,0,8)};
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            // Column 0 (star) holds the avatar and title, and auto columns 1–3 hold video call,
            // voice call and search. A fifth column, index 4, is added below for the clear button.
            for(int i=1;i<4;i++)actions.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            conversationHead.Children.Add(dmAvatar);conversationHead.Children.Add(dmText);
            actions.Children.Add(conversationHead);
            Grid.SetColumn(_btnStartVideoCall,1);Grid.SetColumn(_btnStartCall,2);Grid.SetColumn(dmSearchButton,3);
            actions.Children.Add(_btnStartVideoCall);actions.Children.Add(_btnStartCall);actions.Children.Add(dmSearchButton);
            // Column 4: clearing the open conversation for this user.
            var dmClearButton=MakeButton("Limpar conversa","default",BtnClearDm_Click);dmClearButton.Margin=new Thickness(8,0,0,0);
            // The clear button adds its own auto column and takes index 4, to the right of search.
            actions.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});Grid.SetColumn(dmClearButton,4);actions.Children.Add(dmClearButton);
            DockPanel.SetDock(actions,Dock.Top);dock.Children.Add(actions);
            // The call banner starts collapsed. It holds the title, a timer line and accept,
            // decline, mute, camera and end buttons.
            _callBanner=new Border{CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(3),Padding=new Thickness(10),Margin=new Thickness(0,0,0,8),Visibility=Visibility.Collapsed,Tag="elevated"};
            var callPanel=new StackPanel();
            _txtCallTitle=new TextBlock{Text="Chamada de voz",FontWeight=FontWeights.Bold};
            _txtCallTimer=new TextBlock{Text="Aguardando...",Margin=new Thickness(0,2,0,8)};_txtCallTimer.Tag="muted";
            var callActions=new WrapPanel();
            _btnCallAccept=MakeButton("Atender","success",async(s,e)=>await AcceptDmCallAsync());_btnCallAccept.Margin=new Thickness(0,0,8,4);
            _btnCallDecline=MakeButton("Recusar","danger",async(s,e)=>await DeclineDmCallAsync());_btnCallDecline.Margin=new Thickness(0,0,8,4);
            // Each click asks for the opposite of the current mute state read through Microphone.
            // SetDmCallMutedAsync compares again before toggling.
            _btnCallMute=MakeButton("Silenciar Microfone","default",async(s,e)=>await SetDmCallMutedAsync(!Microphone.IsMuted));_btnCallMute.Margin=new Thickness(0,0,8,4);
            _btnCallEnd=MakeButton("Encerrar Chamada","danger",async(s,e)=>await EndDmCallAsync());
            callActions.Children.Add(_btnCallAccept);callActions.Children.Add(_btnCallDecline);callActions.Children.Add(_btnCallMute);
            _btnCameraBanner=MakeCameraButton();callActions.Children.Add(_btnCameraBanner);
            callActions.Children.Add(_btnCallEnd);
            callPanel.Children.Add(_txtCallTitle);callPanel.Children.Add(_txtCallTimer);callPanel.Children.Add(callActions);
            _callBanner.Child=callPanel;DockPanel.SetDock(_callBanner,Dock.Top);dock.Children.Add(_callBanner);
            var bottomRegion=new StackPanel{Margin=new Thickness(0,6,0,0)};
            var composerSurface=new Border{CornerRadius=new CornerRadius(24),Tag="card",Padding=new Thickness(4),BorderThickness=new Thickness(1)};
            var composer=new Grid();
            // The composer has four columns, and only index 2 is star sized. Attach goes in 0,
            // emoji in 1, the text box in 2, and record and send share 3.
            for(int i=0;i<4;i++)composer.ColumnDefinitions.Add(new ColumnDefinition{Width=i==2?new GridLength(1,GridUnitType.Star):GridLength.Auto});
            var attach=DmAttachButton();composer.Children.Add(attach);
            var emoji=DmEmojiButton();Grid.SetColumn(emoji,1);composer.Children.Add(emoji);
            _txtDmInput=new TextBox{MinHeight=42,Padding=new Thickness(8),VerticalContentAlignment=VerticalAlignment.Center};
            System.Windows.Automation.AutomationProperties.SetName(_txtDmInput,"Digite sua mensagem privada");
            // Only Ctrl+Enter sends. A plain Enter is left unhandled here.
            _txtDmInput.KeyDown+=async(s,e)=>{if(e.Key==System.Windows.Input.Key.Enter&&System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)){e.Handled=true;await SendDmAsync();}};
            var inputBox=DmWatermark(_txtDmInput,"Digite uma mensagem");Grid.SetColumn(inputBox,2);composer.Children.Add(inputBox);
            _btnDmRecord=MakeButton("Gravar mensagem de voz","success",async(s,e)=>await RecordDmAsync());
            DmIcon(_btnDmRecord,"\uE720","Gravar mensagem de voz (Ctrl+R)");System.Windows.Automation.AutomationProperties.SetAcceleratorKey(_btnDmRecord,"Ctrl+R");
            Grid.SetColumn(_btnDmRecord,3);composer.Children.Add(_btnDmRecord);
            _dmSend=MakeButton("Enviar mensagem","success",async(s,e)=>await SendDmAsync());
            // Send sits in the same cell as record.
            DmIcon(_dmSend,"\uE724","Enviar mensagem");Grid.SetColumn(_dmSend,3);composer.Children.Add(_dmSend);
            // UpdateDmComposerAction runs on every text change and once now, so the composer's
            // initial state follows the still empty input.
            _txtDmInput.TextChanged+=(s,e)=>UpdateDmComposerAction();UpdateDmComposerAction();
            composerSurface.Child=composer;bottomRegion.Children.Add(composerSurface);
            _btnDmCancelRecord=MakeButton("Cancelar gravação","danger",async(s,e)=>await CancelDmVoiceRecordingAsync());_btnDmCancelRecord.Visibility=Visibility.Collapsed;
            bottomRegion.Children.Add(_btnDmCancelRecord);
            var middle=new Grid();
            // The feed takes the star row and the composer area the auto row below it, so the feed
            // shrinks as the bottom region grows.
            middle.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});middle.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            _lstDmFeed=CreateVirtualizedFeedList(_dmFeed,"Histórico de mensagens privadas");Grid.SetRow(_lstDmFeed,0);middle.Children.Add(_lstDmFeed);
            Grid.SetRow(bottomRegion,1);middle.Children.Add(bottomRegion);
            // BuildDmExtras runs before middle is added to dock, so anything it docks there comes
            // before middle, and middle, as the last child, fills what remains.
            BuildDmExtras(bottomRegion,dock);
            dock.Children.Add(middle);right.Child=dock;Grid.SetColumn(right,2);grid.Children.Add(right);
            tab.Content=grid;return tab;
        }

        /// <summary>
        /// With no contact name chosen (empty or null) this returns the prompt to pick a contact.
        /// Otherwise it returns the free-line text naming the contact and the keys to hold.
        /// </summary>
        private string PttIdleText()
        {
            return string.IsNullOrEmpty(_pttContactName)
                ? "PTT privado: escolha um contato na lista."
                : "PTT privado com " + _pttContactName + ": livre. Segure F9 ou Ctrl+Shift+Espaço para falar.";
        }

        private TabItem BuildPttTab()
        {
            var tab=new TabItem{Header="Push to Talk (Alt+3)"};
            var grid=new Grid{Margin=new Thickness(0,8,0,0)};
            // Contacts get 0.4 star against 1 star, with a 12 px gap, clamped to 220–380 px. At
            // 1000 px that is about 988×0.4/1.4 ≈ 282 px.
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(.4,GridUnitType.Star),MinWidth=220,MaxWidth=380});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});

            // Contatos
            var contactCard=new Border{CornerRadius=new CornerRadius(10),BorderThickness=new Thickness(2),Padding=new Thickness(12)};
            contactCard.Tag="card";
            var cdock=new DockPanel();
            var ct=new TextBlock{Text="Contatos",FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,8)};
            ct.Tag="h2";
            DockPanel.SetDock(ct,Dock.Top);cdock.Children.Add(ct);
            _lstPttContacts=new ListBox{BorderThickness=new Thickness(2)};
            System.Windows.Automation.AutomationProperties.SetName(_lstPttContacts,"Contatos do Push to Talk. Escolha um contato com as setas e segure F9 ou Ctrl Shift Espaço para falar.");
            // When nothing is selected or the item's Tag is not a ProfileDto, both id and name
            // become empty strings. PttLiveDmPressAsync treats that as no contact.
            _lstPttContacts.SelectionChanged+=(_,__)=>{
                var item=_lstPttContacts.SelectedItem as ListBoxItem;
                var p=item==null?null:item.Tag as ProfileDto;
                _pttContactId=p==null?"":p.id;
                // The display name is used unless it is blank, in which case the username is used.
                _pttContactName=p==null?"":(string.IsNullOrWhiteSpace(p.display_name)?p.username:p.display_name);
                // The status text is only rewritten while idle, so a selection change doesn't
                // overwrite a live or waiting status. The null check covers selections made before
                // the status block exists.
                if(_txtPttDmStatus!=null&&!_pttLiveActive&&!_pttWaitingFloor)_txtPttDmStatus.Text=PttIdleText();
            };
            cdock.Children.Add(_lstPttContacts);contactCard.Child=cdock;Grid.SetColumn(contactCard,0);grid.Children.Add(contactCard);

            // Ação PTT ao vivo (pressione-fale)
            var pttCard=new Border{CornerRadius=new CornerRadius(10),BorderThickness=new Thickness(2),Padding=new Thickness(12)};
            pttCard.Tag="card";
            var pttStack=new StackPanel();
            var pttTitle=new TextBlock{Text="Push to Talk",FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,8)};
            pttTitle.Tag="h2";
            pttStack.Children.Add(pttTitle);
            // The button's Click is wired to the press routine as well. PttLiveDmPressAsync
            // decides whether a given call comes from a keyboard or a mouse.
            _btnPttLiveDm=MakeButton("Pressione para falar no privado (PTT) — F9 ou Ctrl+Shift+Espaço","success",async(s,e)=>await PttLiveDmPressAsync());
            _btnPttLiveDm.Margin=new Thickness(0,0,8,4);
            System.Windows.Automation.AutomationProperties.SetName(_btnPttLiveDm,"Pressione para falar no privado (PTT) ao vivo somente com o contato escolhido na lista. Segure F9 ou Ctrl Shift Espaço para falar e solte para parar.");
            // Press and release hook the Preview mouse events so they run before the button's own
            // mouse handling.
            _btnPttLiveDm.PreviewMouseLeftButtonDown+=async(s,e)=>await PttLiveDmPressAsync();
            _btnPttLiveDm.PreviewMouseLeftButtonUp+=async(s,e)=>await PttLiveDmReleaseAsync();
            // Losing capture for any reason also ends the talk, so an interrupted hold doesn't
            // leave the line open.
            _btnPttLiveDm.LostMouseCapture+=async(s,e)=>await PttLiveDmReleaseAsync();
            pttStack.Children.Add(_btnPttLiveDm);
            // The initial status uses PttIdleText, which gives the pick-a-contact prompt while no
            // contact has been chosen.
            _txtPttDmStatus=new TextBlock{Text=PttIdleText(),Margin=new Thickness(0,8,0,0),TextWrapping=TextWrapping.Wrap};
            _txtPttDmStatus.Tag="muted";
            pttStack.Children.Add(_txtPttDmStatus);
            pttCard.Child=pttStack;Grid.SetColumn(pttCard,2);grid.Children.Add(pttCard);

            tab.Content=grid;return tab;
        }

        // ---------- Ações da aba Mensagens e do Push to Talk ----------

        /// <summary>Searches contacts by the text typed in the search box.</summary>
        private Task SearchContact()
        {
            // The box's text is passed as is to LoadContactsAsync.
            return LoadContactsAsync(_txtContactSearch.Text);
        }

        /// <summary>Opens the conversation of the contact selected in the list; nothing when no contact is selected.</summary>
        private Task OpenSelectedContact()
        {
            var item=_lstContacts.SelectedItem as ListBoxItem;
            var contact=item==null?null:item.Tag as ProfileDto;
            // With no selection, or an item whose Tag isn't a ProfileDto, a completed task is
            // returned so callers can await it anyway.
            return contact==null?Task.CompletedTask:OpenContactDmAsync(contact);
        }

        /// <summary>The nearest visual ancestor of type T, the element itself included; null when there is none.</summary>
        private static T FindVisualParentOfType<T>(DependencyObject element) where T:DependencyObject
        {
            // The walk climbs one parent per pass and stops at the first T, or returns null once a
            // parent is null at the top of the tree.
            while(element!=null)
            {
                if(element is T found)return found;
                // Text runs are not visuals, so their logical parent is followed instead.
                element=element is Visual||element is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(element):LogicalTreeHelper.GetParent(element);
            }
            return null;
        }

        /// <summary>
        /// Voice and video share StartCallAsync and differ only in the flag.
        /// </summary>
        private Task StartDmCallAsync(bool video) { return StartCallAsync(video); }

        /// <summary>
        /// Accept, decline and end all go through RespondCallAsync and differ only in the action
        /// string passed.
        /// </summary>
        private Task AcceptDmCallAsync() { return RespondCallAsync("accept"); }

        private Task DeclineDmCallAsync() { return RespondCallAsync("decline"); }

        private Task EndDmCallAsync() { return RespondCallAsync("end"); }

        /// <summary>Mutes or unmutes the microphone of the call; nothing happens when it is already so.</summary>
        private async Task SetDmCallMutedAsync(bool muted)
        {
            // Without an active call the user is told so and nothing is toggled.
            if(_activeCall==null){Announce("Nenhuma chamada em andamento.",true);return;}
            // The toggle only runs when the wanted state differs. For example, asking for
            // muted=true while _callMuted is already true does nothing.
            if(_callMuted!=muted)await ToggleCallMuteAsync();
        }

        /// <summary>The call microphone's state, as the call banner reads it.</summary>
        private CallMicrophone Microphone { get { return _callMicrophone??(_callMicrophone=new CallMicrophone(this)); } }
        /// <summary>
        /// Created on the first read of Microphone and reused after that.
        /// </summary>
        private CallMicrophone _callMicrophone;

        /// <summary>
        /// IsMuted reads _callMuted from the owner on each access, so it never drifts from the
        /// window's state.
        /// </summary>
        private sealed class CallMicrophone
        {
            private readonly MainWindow _owner;
            public CallMicrophone(MainWindow owner) { _owner=owner; }
            /// <summary>True while the user's microphone in the call is muted.</summary>
            public bool IsMuted { get { return _owner._callMuted; } }
        }

        /// <summary>Sends the typed message, or saves the edit of the message being edited.</summary>
        private Task SendDmAsync() { return SendOrEditDmAsync(); }

        /// <summary>Starts a voice message to the open conversation, or stops and sends the one being recorded.</summary>
        private Task RecordDmAsync() { return ToggleRecordingAsync("dm",_activeContactId); }

        /// <summary>
        /// Cancelling goes through the shared CancelRecordingAsync.
        /// </summary>
        private Task CancelDmVoiceRecordingAsync() { return CancelRecordingAsync(); }

        /// <summary>
        /// Press of the private push-to-talk button. With the mouse button held it asks for the
        /// floor with the chosen contact and captures the mouse so the release always arrives.
        /// The button's Click comes after the mouse is released: from a mouse it is ignored (the
        /// press and release already ran), from the keyboard (Enter or Space) it toggles talking.
        /// </summary>
        private async Task PttLiveDmPressAsync()
        {
            // An empty id means no PTT contact is selected, so the user is prompted and nothing
            // starts.
            if(string.IsNullOrEmpty(_pttContactId)){Announce("Escolha um contato na lista do Push to Talk primeiro.",true);return;}
            // With the left button up this is the Click after a mouse release, or a keyboard
            // activation. Only the keyboard case, without the PTT key held, toggles talking.
            if(System.Windows.Input.Mouse.LeftButton!=System.Windows.Input.MouseButtonState.Pressed)
            {
                if(System.Windows.Input.InputManager.Current.MostRecentInputDevice is System.Windows.Input.KeyboardDevice&&!_pttLiveKeyHeld)
                    await TogglePttLiveAsync("dm",_pttContactId);
                return;
            }
            // A second press while talking, waiting for the floor, or holding the key is ignored,
            // so the floor is not requested twice.
            if(_pttLiveActive||_pttWaitingFloor||_pttLiveKeyHeld)return;
            // Capture is taken before the awaited request, so the release arrives even if the
            // pointer leaves the button while waiting.
            _btnPttLiveDm.CaptureMouse();
            await AcquirePttLiveAsync("dm",_pttContactId,false);
        }

        /// <summary>Release of the private push-to-talk button: frees the mouse and ends the talk, unless in toggle mode or the key holds it.</summary>
        private async Task PttLiveDmReleaseAsync()
        {
            // Capture is freed first, whatever the talk state.
            if(_btnPttLiveDm.IsMouseCaptured)_btnPttLiveDm.ReleaseMouseCapture();
            // In toggle mode, or while the keyboard key still holds the line, releasing the button
            // leaves the talk running.
            if(_pttLiveToggleMode||_pttLiveKeyHeld)return;
            // Only an active talk or a pending floor request is released. In the idle state the
            // release does nothing more.
            if(_pttLiveActive||_pttWaitingFloor)await ReleasePttLiveAsync("Botão solto");
        }
    }
}
