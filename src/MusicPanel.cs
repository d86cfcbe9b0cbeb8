/*
 * Shows and drives a room's shared music in a WPF control: a search box fills a result list whose
 * play actions go to the room, a left column holds transport and volume controls, and a right
 * column lists the room queue. Room state comes in through AcceptRoomState, from a DispatcherTimer
 * poll (RefreshAsync), from each SendAsync reply, or from an outside caller. Every accepted state
 * rebuilds the status texts and then re-evaluates all enabled flags in UpdateControls. SendAsync
 * bumps a mutation counter so a poll started before a change drops its now stale reply. Start
 * begins polling, SetRealtime sets its pace, and End stops it and cancels source work. A second
 * part lets this client serve the room's pending audio-source requests through MusicSourceInvoker,
 * one run at a time, with delayed retries.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Button = System.Windows.Controls.Button;

namespace QuaroNia {
    public sealed class MusicPanel : UserControl {
        /// <summary>
        /// When true, and the downloader reports itself available, every request carrying a video
        /// or playlist id asks for prefer_client_source; together with MusicSourceInvoker it also
        /// decides MusicSourceMode, and a ClientUnsupported outcome sets it back to false.
        /// </summary>
        internal bool ClientSourceSupported { get; set; }

        private readonly ApiClient _api;
        private readonly string _roomId;
        private readonly AudioBridge _audio;
        /// <summary>
        /// Polls every 2 seconds by default; SetRealtime switches between 2 and 30 seconds.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Built in the constructor but never added to this control's own tree, so it appears only
        /// where the owner places it; AcceptRoomState collapses it whenever the room has no current
        /// track.
        /// </summary>
        internal StackPanel PlayerSurface { get; private set; }
        /// <summary>
        /// Raised once per queue entry, when that entry is current, neither paused nor loading, and
        /// differs from _announcedEntry.
        /// </summary>
        internal event Action<MusicTrackDto> TrackStarted;
        private readonly TextBox _query = new TextBox { MaxLength = 300, MinWidth = 65 };
        private readonly ComboBox _searchType = new ComboBox { MinWidth = 88, Margin = new Thickness(0, 0, 6, 0) };
        private readonly ListBox _results = new ListBox { DisplayMemberPath = "Display", MinHeight = 100 };
        private readonly ListBox _queue = new ListBox { DisplayMemberPath = "Display", MinHeight = 84 };
        private readonly Label _queueLabel = new Label { Content = "_Fila da sala" };
        private readonly TextBlock _now = StatusText();
        private readonly TextBlock _feedback = StatusText();
        private readonly TextBlock _listenStatus = StatusText();
        private readonly TextBlock _playingLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly Slider _volume = new Slider {
            Minimum = 0,
            Maximum = 100,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Width = 130
        };

        private readonly TextBlock _volumeValue = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };

        private readonly Button _search;
        private readonly Button _playNow;
        private readonly Button _playNext;
        private readonly Button _enqueue;
        private readonly Button _playRadio;
        private readonly Button _previous;
        private readonly Button _pause;
        private readonly Button _next;
        private readonly Button _stop;
        private readonly Button _radio;
        private readonly Button _applyVolume;
        /// <summary>
        /// Last accepted room state; null until the first one arrives and again after RefreshAsync
        /// gives up on the room, and SendAsync does nothing while it is null.
        /// </summary>
        private RoomMusicDto _state;
        private bool _closed;
        /// <summary>
        /// Keeps timer ticks and Nudge calls from starting a second poll while one is awaiting the
        /// server.
        /// </summary>
        private bool _refreshing;
        private bool _searching;
        /// <summary>
        /// True while a change is in flight; it blocks further sends, makes RefreshAsync skip or
        /// drop its result, and disables the command buttons.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Set only around writes of server volume into the slider, so those writes do not count as
        /// user edits.
        /// </summary>
        private bool _settingVolume;
        /// <summary>
        /// Marks an unsent slider move by the user, so AcceptRoomState leaves the slider alone
        /// until the volume is applied.
        /// </summary>
        private bool _volumeDirty;
        /// <summary>
        /// Entry id last passed to TrackStarted, so repeated states for the same track do not raise
        /// it again.
        /// </summary>
        private string _announcedEntry;
        /// <summary>
        /// Incremented by each SendAsync. RefreshAsync captures it before awaiting and drops the
        /// reply if it changed: a poll that starts at 4 while a send moves it to 5 discards its
        /// result.
        /// </summary>
        private int _mutation;
        /// <summary>
        /// Consecutive poll failures; the third one clears the shown state, and any successful poll
        /// resets it to zero.
        /// </summary>
        private int _refreshFailures;

        internal MusicPanel(ApiClient api, string roomId, AudioBridge audio) {
            _api = api;
            _roomId = roomId;
            _audio = audio;
            Focusable = false;

            var root = new Grid { Margin = new Thickness(16) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left = new StackPanel { Margin = new Thickness(0, 0, 12, 2) };
            var leftScroller = new ScrollViewer {
                Content = left,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(leftScroller);
            left.Children.Add(_now);
            _previous = CommandButton("A_nterior", async () => await SendAsync("previous"));
            // Reads _state.paused at click time, so the same button pauses or resumes; it is
            // enabled only while a current track exists.
            _pause = CommandButton("Pa_usar", async () => await SendAsync(_state.paused ? "resume" : "pause"));
            _next = CommandButton("Pró_ximo", async () => await SendAsync("skip"));
            _stop = CommandButton("Parar na sa_la", async () => await SendAsync("stop"));
            // Sends the opposite of the room's current radio flag.
            _radio = CommandButton("Rád_io desta música", async () => await SendAsync("radio", enabled: !_state.radio));
            left.Children.Add(ButtonRow(_previous, _pause, _next, _stop, _radio));

            var volumeLabel = new Label { Content = "_Volume da sala", Target = _volume };
            AutomationProperties.SetLabeledBy(_volume, volumeLabel);
            AutomationProperties.SetName(_volume, "Volume da sala");
            // The slider snaps to whole ticks, so the cast sends values from 0 to 100.
            _applyVolume = CommandButton("A_plicar volume", async () => await SendAsync(
                "volume", volume: (int)_volume.Value
            ));
            left.Children.Add(ButtonRow(volumeLabel, _volume, _volumeValue, _applyVolume));
            // The percent text follows every change, but only changes made outside AcceptRoomState
            // mark the volume as dirty.
            _volume.ValueChanged += delegate {
                _volumeValue.Text = ((int)_volume.Value).ToString() + "%";
                if (!_settingVolume)
                    _volumeDirty = true;
            };
            // Setting the initial value raises ValueChanged and marks the volume dirty, so the
            // next line clears the flag to let the first room state set the slider.
            _volume.Value = 100;
            _volumeDirty = false;

            var searchLabel = new Label {
                Content = "_Música, artista ou link do YouTube",
                Target = _query
            };
            AutomationProperties.SetLabeledBy(_query, searchLabel);
            AutomationProperties.SetName(_query, "Música, artista ou link do YouTube");
            left.Children.Add(searchLabel);
            _search = CommandButton("Pes_quisar", async () => await SearchAsync());
            var searchRow = new Grid {
                Margin = new Thickness(0, 0, 0, 10)
            };
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition());
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _searchType.Items.Add("Música");
            _searchType.Items.Add("Playlist");
            _searchType.SelectedIndex = 0;
            AutomationProperties.SetName(_searchType, "Pesquisar por");
            AutomationProperties.SetHelpText(
                _searchType,
                "Use as setas para escolher Música ou Playlist."
            );
            Grid.SetColumn(_query, 1);
            Grid.SetColumn(_search, 2);
            _search.Margin = new Thickness(6, 0, 0, 0);
            searchRow.Children.Add(_searchType);
            searchRow.Children.Add(_query);
            searchRow.Children.Add(_search);
            left.Children.Add(searchRow);
            AddList(left, "Resultados do _YouTube", _results);

            _playNow = CommandButton("_Tocar agora", async () => await SendSelectionAsync("play_now"));
            _playNext = CommandButton("Tocar em _seguida", async () => await SendSelectionAsync("play_next"));
            _enqueue = CommandButton("Adi_cionar à fila", async () => await SendSelectionAsync("enqueue"));
            _playRadio = CommandButton("Tocar a_gora e iniciar rádio", async () => await SendSelectionAsync("play_radio"));
            // Its items mirror the four action buttons, so Enter on a result offers the same
            // choices as the button row.
            var resultActions = new ContextMenu { PlacementTarget = _results };
            resultActions.Items.Add(ResultAction(_playNow, "play_now"));
            resultActions.Items.Add(ResultAction(_playNext, "play_next"));
            resultActions.Items.Add(ResultAction(_enqueue, "enqueue"));
            resultActions.Items.Add(ResultAction(_playRadio, "play_radio"));
            _results.ContextMenu = resultActions;
            AutomationProperties.SetHelpText(
                _results,
                "Use as setas para selecionar uma faixa e Enter para abrir as opções."
            );
            // Enter opens the action menu only when a result can be acted on (_enqueue enabled);
            // otherwise the key keeps its default handling.
            _results.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
                if (args.Key != Key.Return || !_enqueue.IsEnabled)
                    return;
                args.Handled = true;
                resultActions.IsOpen = true;
            };
            left.Children.Add(ButtonRow(_playNow, _playNext, _enqueue, _playRadio));
            left.Children.Add(_feedback);

            // Listening locally is a player control, not part of the selected
            // action rail: it stays hidden until the room has actual music.
            PlayerSurface = new StackPanel {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Starts from the bridge's current mute preference.
            var listen = new CheckBox {
                Content = "Sil_enciar música para mim",
                IsChecked = _audio.RoomMusicMuted,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // Checked and Unchecked run the same code, passing the box's current state. A failed
            // call only shows a message and leaves the box as toggled, and an empty message clears
            // an earlier error.
            listen.Checked += async delegate {
                try {
                    await _audio.SetRoomMusicMutedAsync(listen.IsChecked == true);
                    if (!_closed)
                        Report(_listenStatus, "");
                } catch (Exception) {
                    if (!_closed)
                        Report(_listenStatus, "Não foi possível alterar a escuta local.");
                }
            };
            listen.Unchecked += async delegate {
                try {
                    await _audio.SetRoomMusicMutedAsync(listen.IsChecked == true);
                    if (!_closed)
                        Report(_listenStatus, "");
                } catch (Exception) {
                    if (!_closed)
                        Report(_listenStatus, "Não foi possível alterar a escuta local.");
                }
            };
            PlayerSurface.Children.Add(_playingLabel);
            PlayerSurface.Children.Add(listen);
            PlayerSurface.Children.Add(_listenStatus);

            var right = new DockPanel { Margin = new Thickness(4, 0, 0, 0) };
            Grid.SetColumn(right, 1);
            root.Children.Add(right);
            _queueLabel.Target = _queue;
            DockPanel.SetDock(_queueLabel, Dock.Top);
            right.Children.Add(_queueLabel);
            LabelTrackList(_queue, _queueLabel, "Fila da sala");
            right.Children.Add(_queue);

            Content = root;
            _results.SelectionChanged += delegate { UpdateControls(); };
            // Clearing the list means results of the previous search type cannot be acted on after
            // switching.
            _searchType.SelectionChanged += delegate {
                _results.ItemsSource = null;
            };
            _query.TextChanged += delegate { UpdateControls(); };
            _query.KeyDown += async delegate(object sender, KeyEventArgs args) {
                // Enter is the expected keyboard path for a text-only search
                // surface; the button remains available for assistive tools.
                if (args.Key != Key.Return || !_search.IsEnabled) return;
                args.Handled = true;
                await SearchAsync();
            };
            // Overlapping ticks are harmless because RefreshAsync returns at once while a poll or
            // a send is running.
            _timer.Tick += async delegate { await RefreshAsync(); };
            Report(_now, "Carregando música da sala...");
            UpdateControls();
        }

        internal void Start() { _timer.Start(); }

        internal void SetRealtime(bool connected) {
            // Polls every 30 seconds while connected and every 2 seconds otherwise; a catch-up
            // deferred by CatchUpOnConnect runs on the first connect after it.
            _timer.Interval = TimeSpan.FromSeconds(connected ? 30 : 2);
            _realtimeConnected = connected;
            if (connected && _catchUpOnConnect) CatchUpOnConnect();
        }

        internal void Nudge() {
            // Starts a refresh without awaiting it; RefreshAsync's own guards drop it when a poll
            // or a send is already running.
            if (!_closed) RefreshAsync();
        }

        /// <summary>
        /// After this, every pending continuation checks _closed and stops touching the UI, and
        /// cancelling the token ends retry delays and any source invocation that honours it.
        /// </summary>
        internal void End() {
            _closed = true;
            _timer.Stop();
            _sourceCancellation.Cancel();
        }

        internal void FocusSearch() {
            _query.Focus();
        }

        private static WrapPanel ButtonRow(params UIElement[] elements) {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            foreach (var element in elements) row.Children.Add(element);
            return row;
        }

        /// <summary>
        /// The click handler awaits the given action, so each button's work runs on the UI thread
        /// around its awaits.
        /// </summary>
        private static Button CommandButton(string text, Func<Task> execute) {
            var button = new Button {
                Content = text,
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(0, 2, 6, 4)
            };
            button.Click += async delegate { await execute(); };
            return button;
        }

        /// <summary>
        /// Binds the menu item's header and enabled state to the button, so the label and enabled
        /// changes made in UpdateControls apply to both; a click sends the same action as the
        /// button.
        /// </summary>
        private MenuItem ResultAction(Button button, string action) {
            var item = new MenuItem();
            item.SetBinding(HeaderedItemsControl.HeaderProperty,
                new System.Windows.Data.Binding("Content") { Source = button });
            item.SetBinding(IsEnabledProperty,
                new System.Windows.Data.Binding("IsEnabled") { Source = button });
            item.Click += async delegate { await SendSelectionAsync(action); };
            return item;
        }

        private static TextBlock StatusText() {
            var text = new TextBlock {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 4)
            };
            // Marks the text as a polite live region, which Report relies on when it raises
            // LiveRegionChanged.
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
            return text;
        }

        private static void Report(TextBlock target, string text) {
            // Polling must not reset screen-reader reading at the same message.
            if (target.Text == text) return;
            target.Text = text;
            // A polite live-region event lets assistive technology read the
            // new status without stealing the user's focus.
            var peer = UIElementAutomationPeer.FromElement(target)
                ?? UIElementAutomationPeer.CreatePeerForElement(target);
            // The peer is created on demand when none exists yet, and the event is skipped when no
            // peer can be obtained.
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        /// <summary>
        /// The underscore in a label marks its access key, so it is removed for the automation
        /// name: "Resultados do _YouTube" becomes "Resultados do YouTube".
        /// </summary>
        private static void AddList(Panel parent, string label, ListBox list) {
            var caption = new Label { Content = label, Target = list };
            LabelTrackList(list, caption, label.Replace("_", ""));
            parent.Children.Add(caption);
            parent.Children.Add(list);
        }

        private static void LabelTrackList(ListBox list, Label caption, string name) {
            AutomationProperties.SetLabeledBy(list, caption);
            AutomationProperties.SetName(list, name);
            // DisplayMemberPath supplies only the visual text. These item peers
            // give keyboard and screen-reader users the song title itself.
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(
                AutomationProperties.NameProperty,
                new System.Windows.Data.Binding("Display")));
            list.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// Derives every command's enabled state from _state, the selected result and the busy
        /// flags, and is called after each of them changes. The &amp;&amp; chains read _state
        /// members only when ready is true, so a null or unconfigured state disables everything.
        /// Example: configured room, can_control false, a track playing, a song selected: enqueue
        /// and play next are enabled, play now is off because a track is current and control is not
        /// allowed, and pause, radio, previous, next, stop and volume are off.
        /// </summary>
        private void UpdateControls() {
            var ready = _state != null && _state.configured;
            var selectedResult = _results.SelectedItem as MusicTrackDto;
            var playlistSelected = selectedResult != null
                && !string.IsNullOrEmpty(selectedResult.playlist_id);
            var current = ready && _state.current != null;
            var controlReady = ready && _state.can_control && !_sending;
            // The query is read-only, not disabled, during a search, so focus and screen-reader
            // reading stay on it.
            _query.IsReadOnly = _searching;
            _searchType.IsEnabled = !_searching;
            _search.IsEnabled = ready && !_searching && !string.IsNullOrWhiteSpace(_query.Text);
            _playNow.Content = playlistSelected
                ? "_Tocar playlist agora"
                : "_Tocar agora";
            _playNext.Content = playlistSelected
                ? "Tocar playlist em _seguida"
                : "Tocar em _seguida";
            _enqueue.Content = playlistSelected
                ? "Adi_cionar playlist à fila"
                : "Adi_cionar à fila";
            _enqueue.IsEnabled = _playNext.IsEnabled = ready && selectedResult != null && !_sending;
            _playNow.IsEnabled = _enqueue.IsEnabled && (!current || controlReady);
            // Radio start is offered only for single tracks, never for a playlist result.
            _playRadio.IsEnabled = _playNow.IsEnabled && !playlistSelected;
            _pause.IsEnabled = _radio.IsEnabled = current && controlReady;
            _previous.IsEnabled = controlReady && _state.can_previous;
            _next.IsEnabled = controlReady && _state.can_next;
            // Stop is enabled whenever there is something to stop: a current track, history,
            // queued tracks or an active radio.
            _stop.IsEnabled = controlReady && (current || _state.can_previous || _state.can_next || _state.radio);
            _applyVolume.IsEnabled = _volume.IsEnabled = controlReady;
        }

        /// <summary>
        /// Rebuilds the shown state only when revision, configured, loading or playback_error
        /// change. A state that differs only in fields such as can_control or volume, with the same
        /// revision, still updates the enabled flags and the player surface but keeps texts and
        /// queue as they were.
        /// </summary>
        internal void AcceptRoomState(RoomMusicDto state) {
            if (_closed || state == null) return;
            var displayChanged = _state == null
                || _state.revision != state.revision
                || _state.configured != state.configured
                || _state.loading != state.loading
                || _state.playback_error != state.playback_error;
            _state = state;
            if (displayChanged) {
                string status;
                if (!state.configured) status = "A transmissão de música está indisponível neste servidor.";
                else if (state.current == null) status = "Nada tocando agora.";
                else {
                    var prefix = state.paused ? "Pausado" : (state.loading ? "Preparando" : "Tocando na sala");
                    status = prefix + ": " + state.current.Display;
                }
                Report(_now, status);
                if (!String.IsNullOrEmpty(state.playback_error))
                    Report(_feedback, state.playback_error);
                // The new queue list holds new objects, so the selection is found again by
                // entry_id; an entry that has left the queue leaves nothing selected.
                var selected = _queue.SelectedItem as MusicTrackDto;
                var selectedEntry = selected == null ? null : selected.entry_id;
                _queue.ItemsSource = state.queue;
                var shown = state.queue == null ? 0 : state.queue.Count;
                // Example: queue_count 120 with 50 entries sent gives "Fila da sala (120 no total,
                // 50 exibidas)"; when all are shown the plain title is used.
                var queueText = state.queue_count > shown
                    ? String.Format("Fila da sala ({0} no total, {1} exibidas)", state.queue_count, shown)
                    : "Fila da sala";
                // The leading underscore keeps Alt+F as the access key that moves focus to the
                // queue.
                _queueLabel.Content = "_" + queueText;
                AutomationProperties.SetName(_queue, queueText);
                if (selectedEntry != null && state.queue != null)
                    _queue.SelectedItem = state.queue.Find(delegate(MusicTrackDto track) {
                        return track.entry_id == selectedEntry;
                    });
                _pause.Content = state.paused ? "Contin_uar" : "Pa_usar";
                _radio.Content = state.radio ? "Desativar rád_io" : "Rád_io desta música";
                // A volume the user moved but did not apply is kept; _settingVolume keeps this
                // write from marking the slider dirty.
                if (!_volumeDirty) {
                    _settingVolume = true;
                    _volume.Value = state.volume;
                    _settingVolume = false;
                }
            }
            UpdateControls();
            // Runs for every accepted state, even an unchanged one; ServeLoadingTrack itself
            // limits serving to once per revision.
            ServeLoadingTrack(state);
            // The player panel and its play/pause controls are an all-or-
            // nothing group: while this room has no current track there is
            // nothing useful to show, so the block stays collapsed in the
            // panel regardless of the listen-mute preference.
            var hasCurrent = state.configured && state.current != null;
            // Copies the status line built above, which still holds the last shown status when the
            // display did not change.
            _playingLabel.Text = hasCurrent ? _now.Text : "";
            PlayerSurface.Visibility = hasCurrent ? Visibility.Visible : Visibility.Collapsed;
            // A track that arrives paused or loading is announced later, on the first state where
            // it is actually playing.
            if (hasCurrent && !state.paused && !state.loading
                && state.current.entry_id != _announcedEntry) {
                _announcedEntry = state.current.entry_id;
                var started = TrackStarted;
                if (started != null) started(state.current);
            }
        }

        private async Task RefreshAsync() {
            // Skips while a send is in flight, because its reply will bring the newer state
            // anyway.
            if (_closed || _refreshing || _sending) return;
            _refreshing = true;
            var generation = _mutation;
            try {
                var state = await _api.GetRoomMusicAsync(_roomId);
                // A send started or still running during the await makes this reply stale, so it
                // is dropped.
                if (generation != _mutation || _sending || _closed) return;
                // The first successful poll after failures clears the error shown in the feedback
                // line.
                if (_refreshFailures > 0) {
                    _refreshFailures = 0;
                    Report(_feedback, "");
                }
                AcceptRoomState(state);
            } catch (Exception ex) {
                if (_closed || generation != _mutation) return;
                Report(_feedback, ErrorMessage(ex));
                var unavailable = ex as ApiException;
                // Repeated failures, or missing/disabled/auth failures, clear
                // the visible state; only a missing endpoint stops polling, so
                // other errors can recover on a later refresh.
                if (++_refreshFailures >= 3
                        || (unavailable != null && (unavailable.StatusCode == 401
                                                    || unavailable.StatusCode == 403
                                                    || unavailable.StatusCode == 404))) {
                    _state = null;
                    Report(_now, "Música da sala indisponível.");
                    PlayerSurface.Visibility = Visibility.Collapsed;
                    UpdateControls();
                }
                if (unavailable != null && unavailable.StatusCode == 404)
                    _timer.Stop();
            } finally {
                _refreshing = false;
            }
        }

        private async Task SearchAsync() {
            if (!_search.IsEnabled) return;
            // The flag makes UpdateControls disable the search button, so Enter and clicks cannot
            // start a second search.
            _searching = true;
            // Index 1 is the "Playlist" entry added in the constructor; anything else searches for
            // music.
            var searchType = _searchType.SelectedIndex == 1 ? "playlist" : "music";
            _results.ItemsSource = null;
            Report(_feedback, "Pesquisando no YouTube...");
            UpdateControls();
            try {
                var results = await _api.SearchMusicAsync(
                    _roomId, _query.Text.Trim(), searchType
                );
                if (_closed) return;
                _results.ItemsSource = results;
                if (results != null && results.Count > 0) {
                    // Preselecting the first result lets Enter open the action menu straight away.
                    _results.SelectedIndex = 0;
                    // Keyboard users start from the search field and normally
                    // need the result list immediately after pressing Enter.
                    // Focus only moves while the window is visible and active.
                    var owner = Window.GetWindow(this);
                    if (IsVisible && owner != null && owner.IsActive)
                        _results.Focus();
                    var first = results[0];
                    // The message depends on the first result: song results give a count, and a
                    // leading playlist followed by songs names that playlist and invites choosing
                    // it or one of its tracks.
                    if (String.IsNullOrEmpty(first.playlist_id)) {
                        Report(
                            _feedback,
                            results.Count == 1
                                ? "Uma faixa encontrada."
                                : results.Count + " faixas encontradas."
                        );
                    } else {
                        var songMatches = results.Exists(
                            delegate(MusicTrackDto item) {
                                return string.IsNullOrEmpty(item.playlist_id);
                            }
                        );
                        Report(
                            _feedback,
                            songMatches
                                ? first.Display
                                  + ". Selecione a playlist inteira ou uma das faixas exibidas."
                                : (results.Count == 1
                                    ? "Uma playlist encontrada."
                                    : results.Count + " playlists encontradas.")
                        );
                    }
                } else {
                    Report(
                        _feedback,
                        searchType == "playlist"
                            ? "Nenhuma playlist encontrada."
                            : "Nenhuma faixa disponível para reprodução."
                    );
                }
            } catch (Exception ex) {
                if (!_closed) Report(_feedback, ErrorMessage(ex));
            } finally {
                _searching = false;
                if (!_closed) UpdateControls();
            }
        }

        /// <summary>
        /// Without a selected result nothing is sent and a completed task is returned.
        /// </summary>
        private Task SendSelectionAsync(string action) {
            var selected = _results.SelectedItem as MusicTrackDto;
            return selected != null
                ? SendAsync(
                    action,
                    videoId: selected.video_id,
                    playlistId: selected.playlist_id
                )
                : Task.FromResult(0);
        }

        private async Task SendAsync(
            string action, string videoId = null, int? volume = null, bool? enabled = null,
            string playlistId = null
        ) {
            // Clicks before the first room state, or during another send, are ignored rather than
            // queued.
            if (_state == null || _sending) return;
            _sending = true;
            _mutation++;
            UpdateControls();
            var req = new Dictionary<string, object>();
            req.Add("action", action);
            // Every action except enqueue carries the revision the user saw; a 409 reply is
            // handled below as a conflict.
            if (action != "enqueue") req["revision"] = _state.revision;
            if (!String.IsNullOrEmpty(videoId)) req["video_id"] = videoId;
            if (!String.IsNullOrEmpty(playlistId)) req["playlist_id"] = playlistId;
            if (ClientSourceSupported && MusicSourceDownloader.IsAvailable
                    && (req.ContainsKey("video_id") || req.ContainsKey("playlist_id")))
                req["prefer_client_source"] = true;
            // A playlist message takes precedence when a request carries both ids.
            if (!String.IsNullOrEmpty(playlistId)) {
                Report(_feedback, "Carregando a playlist inteira...");
            } else if (videoId != null) {
                Report(_feedback, "Preparando a reprodução...");
            }
            if (volume.HasValue) req["volume"] = volume.Value;
            if (enabled.HasValue) req["enabled"] = enabled.Value;
            var stateConflict = false;
            try {
                var result = await _api.ChangeRoomMusicAsync(_roomId, req);
                if (_closed) return;
                // A successful volume change means the slider now matches the room, so later
                // states may move it again.
                if (volume.HasValue)
                    _volumeDirty = false;
                AcceptRoomState(result);
                // When the reply carries a playback error, AcceptRoomState has already shown it,
                // so no success message replaces it.
                if (result != null && String.IsNullOrEmpty(result.playback_error))
                    Report(_feedback,
                           (action == "enqueue" || action == "play_next")
                               ? (String.IsNullOrEmpty(playlistId) ? "Faixa adicionada à reprodução da sala."
                                                      : "Playlist adicionada à reprodução da sala.")
                               : "Reprodução da sala atualizada.");
            } catch (Exception ex) {
                if (_closed) return;
                Report(_feedback, ErrorMessage(ex));
                var api = ex as ApiException;
                stateConflict = api != null && api.StatusCode == 409;
            } finally {
                _sending = false;
                if (!_closed) UpdateControls();
            }
            // A stale revision means another user changed the room music
            // between selection and send. Refresh once so the current
            // state is visible without replaying the action implicitly.
            // A poll still in flight from before the send ends as stale, so the refresh waits for
            // it first.
            if (stateConflict) {
                while (_refreshing && !_closed) await Task.Delay(50);
                await RefreshAsync();
            }
        }

        /// <summary>
        /// Errors that are not ApiException get one general message; a 404 whose message is exactly
        /// "Not Found" means the music feature is missing; any other server message is shown as it
        /// came.
        /// </summary>
        private static string ErrorMessage(Exception ex) {
            var api = ex as ApiException;
            if (api == null)
                return "Falha ao comunicar com o servidor de música da sala.";
            if (api.StatusCode == 404 && api.Message == "Not Found")
                return "Este servidor ainda não oferece Música do YouTube.";
            return api.Message;
        }


        // ---- Fontes de música fornecidas por este cliente ----

        /// <summary>
        /// Serves one music-source request of this room (the app's downloader and transfer);
        /// set by the window when the downloader is available. Without it the panel serves none.
        /// </summary>
        internal Func<MusicSourceRequestDto, System.Threading.CancellationToken, Task<MusicSourceOutcome>> MusicSourceInvoker { get; set; }

        /// <summary>Auto while this client supplies the room's missing audio by itself, Off otherwise.</summary>
        internal MusicSourceMode MusicSourceMode {
            // Auto needs both the support flag and an invoker, so clearing ClientSourceSupported
            // after a ClientUnsupported outcome turns serving off.
            get { return ClientSourceSupported && MusicSourceInvoker != null ? MusicSourceMode.Auto : MusicSourceMode.Off; }
        }

        private const int MaxMusicSourceAttempts = 5;
        private readonly System.Threading.CancellationTokenSource _sourceCancellation = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Retries scheduled per request id; entries are never removed, so the limit holds for the
        /// panel's whole life.
        /// </summary>
        private readonly Dictionary<long, int> _sourceAttempts = new Dictionary<long, int>();
        private bool _serving;
        private bool _catchUpOnConnect;
        private bool _realtimeConnected;
        /// <summary>
        /// Starts at -1 so that the first loading state with a non-negative revision is served.
        /// </summary>
        private long _servedLoadingRevision = -1;

        /// <summary>
        /// Tries the given requests again after 10 seconds, each at most five times in all, so a
        /// source that keeps failing for a passing reason is not given up on the first try.
        /// </summary>
        internal async void RetryMusicSourceInvocations(IEnumerable<long> requestIds) {
            // Example: an id seen for the first time has 0 tries and is scheduled with 1; it keeps
            // being scheduled until tries reaches 4, when 4 + 1 >= 5 skips it, giving four retries
            // after the first attempt.
            var ids = new HashSet<long>();
            foreach (var id in requestIds) {
                int tries;
                _sourceAttempts.TryGetValue(id, out tries);
                if (tries + 1 >= MaxMusicSourceAttempts) continue;
                _sourceAttempts[id] = tries + 1;
                ids.Add(id);
            }
            if (ids.Count == 0) return;
            // End cancels this delay, and the retry run is then skipped.
            try { await Task.Delay(TimeSpan.FromSeconds(10), _sourceCancellation.Token); }
            catch (OperationCanceledException) { return; }
            // Reads the current feed again and serves only the ids whose retry was just counted.
            await ServeMusicSourceRequestsAsync(null, ids);
        }

        /// <summary>
        /// Reconciles with the server's request queue as soon as the realtime channel is up: at
        /// once when it already is, otherwise on the next connection.
        /// </summary>
        internal async void CatchUpOnConnect() {
            // Without a realtime connection the flag is left for SetRealtime(true) to pick up.
            if (!_realtimeConnected) { _catchUpOnConnect = true; return; }
            _catchUpOnConnect = false;
            await ServeMusicSourceRequestsAsync(null, null);
        }

        /// <summary>Serves the request the server reported as pending.</summary>
        internal async void NotifyPendingMusicSourceResponse(MusicSourceRequestDto pending) {
            if (pending == null) return;
            await ServeMusicSourceRequestsAsync(pending, null);
        }

        /// <summary>Called with each accepted room state: a track waiting for audio gets this client's request queue served once per revision.</summary>
        private void ServeLoadingTrack(RoomMusicDto state) {
            // Serves only while a track is loading, in Auto mode, and once per revision, so
            // repeated polls of the same loading state do not serve again.
            if (!state.loading || state.revision == _servedLoadingRevision || MusicSourceMode != MusicSourceMode.Auto) return;
            _servedLoadingRevision = state.revision;
            // The task is not awaited; the run's own guard keeps it from overlapping another run.
            _ = ServeMusicSourceRequestsAsync(null, null);
        }

        /// <summary>
        /// Serves the one request given, or else the room's request feed (only the ids given, when
        /// any), in order of slot and id. A request this client cannot serve turns client sources
        /// off for the room; passing failures are retried later. Never two runs at a time.
        /// </summary>
        private async Task ServeMusicSourceRequestsAsync(MusicSourceRequestDto only, ICollection<long> onlyIds) {
            // A call that arrives while a run is active is dropped, not queued; later loading
            // states, notifications or retries start new runs.
            if (_serving || _closed || MusicSourceMode != MusicSourceMode.Auto) return;
            _serving = true;
            var retry = new List<long>();
            try {
                var requests = new List<MusicSourceRequestDto>();
                if (only != null) requests.Add(only);
                else {
                    var feed = await _api.ClientMusicSourceRequestsAsync(_roomId);
                    if (feed.Requests != null) requests.AddRange(feed.Requests);
                    // The legacy single-request form is used only when the feed's list holds no
                    // requests.
                    var legacy = MusicSourceRequestDto.FromLegacyNext(feed.LegacyNext);
                    if (requests.Count == 0 && legacy != null) requests.Add(legacy);
                }
                // Orders by slot, then id: (slot 0, id 9) is served before (slot 1, id 2).
                requests.Sort(delegate(MusicSourceRequestDto a, MusicSourceRequestDto b) {
                    return a.slot != b.slot ? a.slot.CompareTo(b.slot) : a.id.CompareTo(b.id);
                });
                foreach (var request in requests) {
                    if (_closed) break;
                    if (onlyIds != null && !onlyIds.Contains(request.id)) continue;
                    // Requests are served one after another, each awaited before the next.
                    var outcome = await MusicSourceInvoker(request, _sourceCancellation.Token);
                    // The client cannot serve this room, so the remaining requests are skipped and
                    // MusicSourceMode becomes Off for all later runs.
                    if (outcome == MusicSourceOutcome.ClientUnsupported) {
                        ClientSourceSupported = false;
                        break;
                    }
                    if (outcome == MusicSourceOutcome.Retryable) retry.Add(request.id);
                }
            } catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is OperationCanceledException) {
                if (!_closed) ErrorLog.Write(ex);
            } finally {
                _serving = false;
            }
            // Runs after _serving is reset, so the retry run is not blocked by this run's guard.
            if (retry.Count > 0 && !_closed) RetryMusicSourceInvocations(retry);
        }
    }

    /// <summary>Whether a client supplies the audio of the room's tracks by itself.</summary>
    internal enum MusicSourceMode {
        /// <summary>
        /// No client sources are served, and the run guard returns at once.
        /// </summary>
        Off,
        /// <summary>
        /// This client serves the room's audio-source requests by itself.
        /// </summary>
        Auto
    }
}
