/*
 * Sets up the main window's state and startup sequence. The constructor loads preferences, creates
 * the API client and an audio bridge hosted in a hidden WebView2, builds the layout and wires
 * keyboard, focus, window and timer handlers, and starts the update check last. Several
 * DispatcherTimers run on the UI thread to drive the recording clock, call duration, polling,
 * ringing and push-to-talk renewal. Update checks come from a five-minute timer or from the API's
 * UpdateRequired event, and both go through CheckForUpdateAsync into a modal dialog.
 * _updateDialogOpen is shared by both paths so that a second dialog is not stacked on an open one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private const int CALL_RING_TIMEOUT_SECONDS = 45;
        private const double RINGBACK_SECONDS = 4.7d;
        private const double USER_FOCUS_WINDOW_MS = 2000d;
        private const int WM_KEYDOWN = 256;
        private const int WM_KEYUP = 257;
        private const int WM_SYSKEYDOWN = 260;
        private const int WM_SYSKEYUP = 261;
        private const int WM_CONTEXTMENU = 123;
        private const int VK_APPS = 93;
        private const string DmSearchLabel = "Buscar na conversa";
        private const string AttachLabel = "Anexar arquivo (até 300 MB)";

        // Atualização automática: consulta o servidor a cada 5 minutos e também
        // quando a API informa que a atualização é obrigatória.
        private System.Windows.Threading.DispatcherTimer _updateTimer;
        private bool _updateDialogOpen;
        private bool _updateCheckRunning;
        /// <summary>
        /// Starting at MinValue makes the first elapsed-time check in ReportUnexpectedError far
        /// above ten seconds, so the first error is always announced.
        /// </summary>
        private DateTime _lastErrorAnnounce = DateTime.MinValue;

        private readonly UserPrefs _prefs;
        private readonly ApiClient _api;
        private readonly WebView2 _hiddenWebView;
        private readonly AudioBridge _audio;
        private object _sapiVoice;
        private ProfileDto _me;
        private string _refreshToken;
        private readonly List<RoomDto> _rooms = new List<RoomDto>();
        private readonly List<ProfileDto> _contacts = new List<ProfileDto>();
        private readonly List<ParticipantDto> _participants = new List<ParticipantDto>();
        private readonly Dictionary<string, string> _userNames = new Dictionary<string, string>();
        private readonly ObservableCollection<FeedEntry> _roomFeed = new ObservableCollection<FeedEntry>();
        private readonly ObservableCollection<FeedEntry> _dmFeed = new ObservableCollection<FeedEntry>();
        private string _activeRoomId;
        private string _joinedRoomId;
        private string _activeRoomTitle = "";
        private string _activeContactId = "";
        private string _activeContactName = "";
        private int _lastRoomRecId;
        private int _lastRoomMsgId;
        private int _lastDmMsgId;
        private int _lastDmNoteId;
        private bool _voiceConnected;
        private bool _liveMicOn;
        private bool _isRecording;
        private bool _recordStarting;
        private bool _recordStopping;
        private bool _stopRequestedDuringStart;
        private bool _cancelCurrentRecording;
        private string _recordingScope = "room";
        private string _recordingTargetId = "";
        private DateTime _recStartedAt;
        private DispatcherTimer _recTimer;
        private DispatcherTimer _pollTimer;
        private DispatcherTimer _callTimer;
        private DispatcherTimer _ringTimer;
        private DateTime _ringStartedAt;
        private int _callSeconds;
        private CallDto _activeCall;
        private bool _callMuted;
        private string _connectingCallId;
        private string _callVoiceId;
        private Window _callWindow;
        private TextBlock _txtCallWinTitle;
        private TextBlock _txtCallWinStatus;
        private Button _btnCallWinMute;
        private Button _btnCallWinLeave;
        private bool _closingCallWindowInternally;
        private string _currentPlayingKey;
        private TextBlock _livePolite;
        private TextBlock _liveAssertive;
        private bool _announceToggle;
        private Grid _rootGrid;
        private Border _authView;
        private DockPanel _mainView;
        private TextBox _txtEmail;
        private TextBox _txtUsername;
        private PasswordBox _txtPassword;
        private TextBox _txtPasswordVisible;
        private CheckBox _chkShowAuthPassword;
        private CheckBox _chkRememberLogin;
        private Button _btnForgetLogin;
        private TextBlock _txtAuthStatus;
        private TextBlock _txtHeaderRoom;
        private TextBlock _txtHeaderUser;
        private Button _btnHeaderCallJump;
        private TextBlock _txtFooterStatus;
        private TabControl _tabs;
        private TreeView _roomsTree;
        private Button _btnNewRoom;
        private Grid _roomsTabGrid;
        private TextBlock _txtActiveRoomTitle;
        private TextBlock _txtActiveRoomMeta;
        private TextBlock _txtCodecBadge;
        private Button _btnConnectVoice;
        private Button _btnLiveMic;
        private Button _btnRoomRecordVoice;
        private Button _btnRoomCancelRecord;
        private Button _btnDmCancelRecord;
        private TextBlock _txtRecTimer;
        private TextBlock _txtMicLevel;
        private ProgressBar _barMicLevel;
        private TextBlock _txtRoomAudioCount;
        private ListBox _lstRoomFeed;
        private TextBox _txtRoomChatInput;
        private TextBox _txtContactSearch;
        private ListBox _lstContacts;
        private TextBlock _txtDmTitle;
        private TextBlock _txtDmStatus;
        private Button _btnStartCall;
        private Border _callBanner;
        private TextBlock _txtCallTitle;
        private TextBlock _txtCallTimer;
        private Button _btnCallAccept;
        private Button _btnCallDecline;
        private Button _btnCallMute;
        private Button _btnCallEnd;
        private ListBox _lstDmFeed;
        private TextBox _txtDmInput;
        private Button _btnDmRecord;
        private TextBlock _txtSoundTarget;
        private Image _imgProfilePhoto;
        private TextBlock _txtProfilePhotoStatus;
        private TextBox _txtProfDisplayName;
        private TextBox _txtProfUsername;
        private PasswordBox _txtCurPass;
        private TextBox _txtCurPassVisible;
        private PasswordBox _txtNewPass;
        private TextBox _txtNewPassVisible;
        private PasswordBox _txtConfirmPass;
        private TextBox _txtConfirmPassVisible;
        private CheckBox _chkShowProfilePasswords;
        private TextBlock _txtProfileStatus;
        private ComboBox _cmbInputDevice;
        private ComboBox _cmbOutputDevice;
        private ProgressBar _barSoundTestLevel;
        private TextBlock _txtSoundTestStatus;
        private bool _loadingDevices;
        private bool _suppressContactSelection;
        private int _lastAnnouncedTabIndex = -1;
        private bool _pttLiveActive;
        private bool _pttWaitingFloor;
        private bool _pttLiveToggleMode;
        private bool _pttLiveKeyHeld;
        private bool _pttLivePreviousContinuousMic;
        private string _pttLiveScope;
        private string _pttLiveTargetId;
        private string _pttLiveChannelKey;
        private string _pttLiveGrantId;
        private DateTime _pttLiveStartedAt;
        private DispatcherTimer _pttRenewTimer;
        private string _pttIncomingChannelKey;
        private string _pttIncomingFromName;
        private Button _btnPttLiveRoom;
        private TextBlock _txtPttLiveStatus;
        private Button _btnPttLiveDm;
        private TextBlock _txtPttDmStatus;
        private RadioButton _rbDark;
        private RadioButton _rbHcYellow;
        private RadioButton _rbHcWhite;
        private RadioButton _rbHcLight;
        private TextBlock _txtFontDisplay;
        private Slider _sldFont;
        private ToggleButton _tglTextSpacing;
        private ToggleButton _tglUltraFocus;
        private ToggleButton _tglReducedMotion;
        private ToggleButton _tglEarcons;
        private TextBlock _txtVolDisplay;
        private Slider _sldVolume;
        private ToggleButton _tglTts;
        private ComboBox _cmbBitrate;
        private TextBlock _txtStatCodec;
        private TextBlock _txtStatHourEst;
        private TextBlock _txtStatCount;
        private TextBlock _txtStatDisk;
        private ListBox _lstPttContacts;
        private string _pttContactId = "";
        private string _pttContactName = "";
        private DateTime _lastRingbackAt = DateTime.MinValue;
        private MenuItem _miRenameRoom;
        private MenuItem _miDeleteRoom;
        private MenuItem _miEnterRoom;
        private TreeViewItem _treeRoot;
        private bool _devicesLoadedOnce;
        private Window _musicWindow;
        private TreeViewItem _treeNoRoomsItem;
        /// <summary>
        /// Static, so the flag is shared by every MainWindow instance in the process, including a
        /// new window opened after logout.
        /// </summary>
        private static bool _userInputHandlersRegistered;
        private int _allowFocusDepth;
        /// <summary>
        /// WeakReference lets the remembered focus target be collected once its element leaves the
        /// tree, instead of the window keeping it alive.
        /// </summary>
        private WeakReference _lastUserFocus;
        private WeakReference _lastFocusContainer;
        private bool _focusRecoveryQueued;
        private MenuItem _miLeaveRoom;
        private Separator _sepAdminUser;
        private MenuItem _miMoveUser;
        private MenuItem _miKickUser;
        private MenuItem _miBanUser;
        private MenuItem _miResetPwUser;
        private RoomDto _menuRoom;
        private RoomUserNode _menuUser;
        private Button _btnAdmin;
        private bool _accountRemovedHandled;
        private readonly HashSet<string> _recentlyRemovedIds = new HashSet<string>();
        private string _lastContactQuery = "";
        private int _lastServerEventId = -1;
        private string _pendingEventEarcon;
        private MessageDto _replyTo;
        private TextBlock _txtReplyTo;
        private Button _btnCancelReply;
        private TextBlock _txtPinned;
        private Button _btnGoPinned;
        private MessageDto _pinned;
        private int _dmRevision = -1;
        private int _peerReadId;
        private int _peerDeliveredId;
        private bool _peerTyping;
        private DateTime _lastTypingSent = DateTime.MinValue;
        private int _lastReadSent;
        private ContextMenu _dmMenu;
        private readonly Dictionary<string, string> _lastDmPreview = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _dmDrafts = new Dictionary<string, string>();
        private bool _restoringDmDraft;
        private RadioButton _dmAll;
        private RadioButton _dmUnread;
        private TextBlock _dmInitial;
        private Button _dmSend;
        private bool _effectsLoaded;
        /// <summary>
        /// A count of one with a maximum of one lets only a single holder run at a time, so callers
        /// that wait on it run one after another.
        /// </summary>
        private readonly SemaphoreSlim _effectCommands = new SemaphoreSlim(1, 1);
        private int? _lastEffectZero;
        private UniformGrid _fxGrid;
        /// <summary>
        /// Same one-at-a-time gate as _effectCommands, kept separate so refreshes and effect
        /// commands do not wait on each other.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        private bool _realtimeConnected;
        private int _realtimeGeneration;
        private long _realtimeVersion = -1L;
        private string _realtimeBoot;
        private int _inboxMessageId = -1;
        private int _inboxNoteId = -1;
        private bool _inboxSupported = true;
        private bool _realtimeEverConnected;
        private bool _realtimeLostSounded;
        private RoomAudioDto _appliedRoomAudio;
        private bool _cameraOn;
        private int _videoCount;
        private Button _btnStartVideoCall;
        private Button _btnCameraBanner;
        private Button _btnCameraWindow;
        private ContentControl _roomPlayer;
        private MusicPanel _musicPanel;
        private CancellationTokenSource _musicSourceCancellation;
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any worker has been assigned
        /// returns at once instead of hitting null.
        /// </summary>
        private Task _musicSourceWorker = Task.FromResult<int>(0);

        private void InitAutoUpdate()
        {
            // Being a DispatcherTimer, each Tick runs on the UI thread, so the dialog can be built
            // directly inside the handler.
            _updateTimer = new System.Windows.Threading.DispatcherTimer();
            _updateTimer.Interval = TimeSpan.FromMinutes(5);
            _updateTimer.Tick += async (s, e) =>
            {
                // Without a connection the next tick tries again; it is logged, not announced as an error.
                try { await CheckForUpdateAsync(); } catch (Exception ex) { ErrorLog.Write(ex); }
            };
            // The timer's first tick comes one interval after Start, so no check runs at this
            // point.
            _updateTimer.Start();
            _api.UpdateRequired += () =>
            {
                // The event can fire from whatever context the API client uses; BeginInvoke moves
                // the check onto the UI thread at Background priority, behind pending input and
                // rendering work.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () => { await CheckForUpdateAsync(); }));
            };
        }

        private async Task CheckForUpdateAsync()
        {
            // Returns before any network call while the dialog is showing. ShowDialog does not
            // block the dispatcher, so timer ticks keep arriving during that time.
            if (_updateDialogOpen) return;
            ClientVersionDto info = await _api.GetClientVersionAsync();
            // A null response or an empty latest_version is treated as no update, so network or
            // parse failures never open the dialog.
            if (info == null || string.IsNullOrEmpty(info.latest_version)) return;
            // Compares the server version against the installed version hard-coded here and in the
            // dialog text; both literals must be changed together on release.
            if (!VersionIsNewer(info.latest_version, "8.9.3")) return;
            // The dialog is shown from inside this await chain. The timer-tick caller therefore
            // stays suspended until the dialog closes.
            ShowMandatoryUpdateDialog(info);
        }

        private static void ReportLive(System.Windows.Controls.TextBlock target, string text)
        {
            // The text is set before the event is raised, so a screen reader reading the live
            // region gets the new value.
            target.Text = text;
            // FromElement returns an existing peer or null. CreatePeerForElement makes one when no
            // peer has been created yet, so the event can still be raised.
            AutomationPeer peer = UIElementAutomationPeer.FromElement(target)
                ?? UIElementAutomationPeer.CreatePeerForElement(target);
            if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private void ShowMandatoryUpdateDialog(ClientVersionDto info)
        {
            // Repeats the guard because this method can be reached without going through
            // CheckForUpdateAsync. The flag is set right after, before any await or ShowDialog, so
            // a re-entrant call returns here.
            if (_updateDialogOpen) return;
            _updateDialogOpen = true;
            // busy covers the download and installer start. installing becomes true only once the
            // installer process has started, and it alone decides whether the window may close.
            bool installing = false,
                busy = false;
            int closeAttempts = 0;
            // Line breaks are folded into spaces so the notes read as one sentence in the text
            // block, in the button's accessible name and in the announcement.
            string notes = info.notes == null ? "" : info.notes.Trim().Replace("\r\n", " ").Replace("\n", " ");
            // The dialog is 420 pixels tall when there are release notes to show and 300 when
            // there are none.
            Window dlg = CreateStyledDialog("Nova atualização disponível — GS Talk", 560, string.IsNullOrEmpty(notes) ? 300 : 420);
            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            TextBlock titleText = new TextBlock { Text = "Nova atualização disponível. Pressione Enter para continuar.", FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            titleText.Tag = "h2";
            TextBlock messageText = new TextBlock { Text = string.Format("Versão instalada: {0}. Nova versão: {1}. A atualização é obrigatória para continuar usando o GS Talk.", "8.9.3", info.latest_version), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            TextBlock notesText = new TextBlock { Text = string.IsNullOrEmpty(notes) ? "" : "O que mudou: " + notes, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Visibility = string.IsNullOrEmpty(notes) ? Visibility.Collapsed : Visibility.Visible };
            TextBlock status = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);
            Button btn = MakeButton("Continuar (Enter)", "primary", null);
            btn.IsDefault = true;
            AutomationProperties.SetName(btn, "Continuar. Nova atualização disponível" + (string.IsNullOrEmpty(notes) ? "" : ". O que mudou: " + notes) + ". Pressione Enter para baixar e instalar.");
            btn.Click += async (s, e) =>
            {
                // Presses that arrive while the download or installer start is still running only
                // beep. Without this, a second download could begin.
                if (busy)
                {
                    MessageBeep(0x30);
                    return;
                }
                if (!installing)
                {
                    busy = true;
                    btn.IsEnabled = false;
                    try
                    {
                        status.Text = "Baixando a atualização...";
                        Announce("Baixando a atualização.", true);
                        // A null path from the download is turned into an exception, so it goes
                        // through the same recovery as any other failure.
                        string fp = await _api.DownloadClientUpdateAsync();
                        if (fp == null) throw new InvalidOperationException("Não foi possível baixar o instalador.");
                        // Server-supplied args take precedence; the silent-install switches are
                        // used only when the server sends none.
                        ProcessStartInfo psi = new ProcessStartInfo { FileName = fp, Arguments = info.args ?? "/verysilent /suppressmsgboxes /norestart" };
                        psi.UseShellExecute = true;
                        Process process = Process.Start(psi);
                        if (process == null) throw new InvalidOperationException("Não foi possível iniciar o instalador.");
                        // installing must be set before DialogResult and Close, because the
                        // Closing handler cancels every close while it is false.
                        installing = true;
                        dlg.DialogResult = true;
                        dlg.Close();
                        // The app exits right after the installer starts, so the installer is not
                        // blocked by running files.
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        // Every flag and the button are restored, so the user can press Enter
                        // again to retry the whole download.
                        busy = false;
                        installing = false;
                        btn.IsEnabled = true;
                        status.Text = "Não foi possível executar a atualização. Tente instalar manualmente ou tente mais tarde.";
                        MessageBeep(0x30);
                        LogClientError("StartUpdateInstaller", ex);
                    }
                }
                else
                {
                    // Counts presses made once installing is true. Example: the first press sets
                    // closeAttempts to 1 and shows 2 tentativas, the second shows 1 tentativa, and
                    // the third opens the manual download page and exits.
                    closeAttempts = closeAttempts + 1;
                    MessageBeep(0x30);
                    if (closeAttempts >= 3)
                    {
                        Process.Start(new ProcessStartInfo { FileName = "https://download.example", UseShellExecute = true });
                        dlg.Close();
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        int remaining = 3 - closeAttempts;
                        status.Text = "A atualização ainda não terminou. Restam " + remaining + (remaining == 1 ? " tentativa" : " tentativas") + " antes de abrir o download manual.";
                    }
                }
            };
            // Cancels the title-bar close button and any other close until the installer has
            // started, so the dialog cannot be dismissed to keep using the old client.
            dlg.Closing += (s, e) => { if (!installing) e.Cancel = true; };
            dlg.PreviewKeyDown += (s, e) =>
            {
                // Swallows F4 while left Alt is held, as a second barrier on top of the Closing
                // cancel.
                if (e.Key == Key.F4 && Keyboard.IsKeyDown(Key.LeftAlt)) e.Handled = true;
            };
            panel.Children.Add(titleText);
            panel.Children.Add(messageText);
            panel.Children.Add(notesText);
            panel.Children.Add(status);
            panel.Children.Add(btn);
            // Cycle keeps Tab inside the panel, so keyboard focus cannot leave the dialog's
            // controls.
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            // Font size scales from a 14-point base by the saved percentage. Example: FontScale
            // 125 gives 14 × 1.25 = 17.5.
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100d));
            dlg.Loaded += (s, e) =>
            {
                // Both logical and keyboard focus are moved to the button, so Enter reaches it at
                // once and a screen reader lands on its full accessible name.
                btn.Focus();
                Keyboard.Focus(btn);
                Announce("Nova atualização disponível. Pressione Enter para continuar.", true);
            };
            try
            {
                // A held push-to-talk floor is released without waiting for it. ContinueWith reads
                // the exception so a failed release does not stay as an unobserved task fault.
                if (_pttLiveActive || _pttWaitingFloor) ReleasePttLiveAsync("Atualização obrigatória").ContinueWith(t => { _ = t.Exception; });
                // ShowDialog blocks this call until the dialog closes. The finally then clears the
                // flag, even if the dialog throws, so later checks can show the dialog again.
                dlg.ShowDialog();
            }
            finally { _updateDialogOpen = false; }
        }

        internal void ReportUnexpectedError(Exception ex)
        {
            // Announcements are throttled to one per ten seconds; only announced errors move the
            // mark. Example: errors at 0 s, 4 s and 12 s are announced at 0 s and 12 s only.
            if ((DateTime.UtcNow - _lastErrorAnnounce).TotalSeconds < 10) return;
            _lastErrorAnnounce = DateTime.UtcNow;
            // A failing announcement is swallowed, so reporting an error cannot itself throw out
            // of the error path.
            try { Announce("Ocorreu um erro inesperado, mas o GS Talk continua aberto. Os detalhes foram salvos no arquivo erros.log.", true); } catch { }
        }

        public MainWindow()
        {
            _prefs = UserPrefs.Load();
            _api = new ApiClient(_prefs.ApiBaseUrl);
            // Subscribed before any request is made, so a token refresh during startup is not
            // missed.
            _api.SessionRefreshed += OnApiSessionRefreshed;
            _api.AccountRemoved += delegate(string kind, string message)
            {
                // The removal is handled on the UI thread through the Dispatcher, so
                // OnAccountRemoved can update controls whatever thread raised the event.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    AccountRemovedInfo info = new AccountRemovedInfo(kind, message);
                    OnAccountRemoved(info);
                }));
            };
            Title = "GS Talk — Comunicador Acessível";
            Width = 1140;
            Height = 760;
            MinWidth = 820;
            MinHeight = 580;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;

            // The 1×1 WebView that plays audio is left out of hit testing, Tab order and focus, so
            // it cannot take clicks or keyboard focus from the visible UI.
            _hiddenWebView = new WebView2();
            _hiddenWebView.Width = 1;
            _hiddenWebView.Height = 1;
            _hiddenWebView.IsHitTestVisible = false;
            KeyboardNavigation.SetIsTabStop(_hiddenWebView, false);
            _hiddenWebView.Focusable = false;
            string audioFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audio");
            _audio = new AudioBridge(_hiddenWebView, audioFolder);
            // Audio that comes from or goes to the server (test tones, downloads) uses the same session.
            _audio.Api = _api;
            // The page gets every sound setting from prefs.json, also when the settings tab changes only one of them.
            _audio.EarconsEnabled = _prefs.EarconsEnabled; _audio.EarconVolume = _prefs.EarconVolume; _audio.Bitrate = _prefs.Bitrate; _audio.IgnoreSilence = _prefs.IgnoreSilence;
            // TTS volume reuses the earcon setting on a 0–1 scale. Example: EarconVolume 80 gives
            // 0.8.
            _audio.TtsVolume = _prefs.EarconVolume / 100.0;
            // Wired after every bridge property is set, so handlers never see an unconfigured
            // bridge.
            WireAudioEvents();
            WireVideoEvents();

            // Layout is built before theming, key handling and WireTabArrows, all of which use
            // controls such as _tabs that must already exist.
            BuildLayout();
            ApplyThemeAndTypography();
            PreviewKeyDown += OnPreviewKey;
            PreviewKeyUp += OnPreviewKeyUp;
            PreviewKeyDown += OnWindowPreviewKeyDown;
            PreviewKeyUp += OnWindowPreviewKeyUp;
            InstallFocusMask();
            // Turning off arrow-key movement at window level keeps arrow keys free for the custom
            // handlers registered above and WireTabArrows.
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.None);
            WireTabArrows(_tabs);
            // The HwndSource exists only after the native window handle is created, so the message
            // hook is attached here rather than in the constructor body.
            SourceInitialized += delegate
            {
                HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
                if (src != null) src.AddHook(AppsKeyHook);
            };
            StateChanged += OnWindowStateChanged;
            // Each time the window is activated, the audio for the active channel is applied
            // again.
            Activated += async delegate { await ApplyActiveChannelAudioAsync(); };
            Deactivated += async delegate
            {
                // Each step has its own try, so a failure in stopping video does not skip turning
                // the camera off or releasing the push-to-talk floor.
                try { await StopVideoCallAsync(); } catch { }
                try { await SetCameraAsync(false, true); } catch { }
                try { if (_pttLiveActive || _pttWaitingFloor) await ReleasePttLiveAsync("Janela inativa"); } catch { }
            };
            _pttRenewTimer = new DispatcherTimer();
            // This timer is created but not started here; its 4-second tick renews the
            // push-to-talk floor once the timer runs.
            _pttRenewTimer.Interval = TimeSpan.FromSeconds(4);
            _pttRenewTimer.Tick += async delegate { await RenewPttLiveFloorAsync(); };
            _ringTimer = new DispatcherTimer();
            // Not started here. While running, it calls RingOnceAsync every 2.5 seconds.
            _ringTimer.Interval = TimeSpan.FromMilliseconds(2500);
            _ringTimer.Tick += async delegate { await RingOnceAsync(); };
            Closing += OnWindowClosing;
            // Closed (program end, or logout that opens a new window) leaves voice and ends the audio page.
            Closed += MainWindow_Closed;

            _recTimer = new DispatcherTimer();
            _recTimer.Interval = TimeSpan.FromMilliseconds(250);
            // The tick runs every 250 ms but updates the text only while _isRecording is true. The
            // cast truncates, so 75.9 seconds shows as 75.
            _recTimer.Tick += delegate
            {
                if (_isRecording)
                {
                    int sec = (int)(DateTime.UtcNow - _recStartedAt).TotalSeconds;
                    _txtRecTimer.Text = FormatDuration(sec);
                }
            };

            _pollTimer = new DispatcherTimer();
            _pollTimer.Interval = TimeSpan.FromSeconds(5);
            // Not started in the constructor; once running, it calls RefreshTickAsync every five
            // seconds.
            _pollTimer.Tick += async delegate { await RefreshTickAsync(); };

            _callTimer = new DispatcherTimer();
            _callTimer.Interval = TimeSpan.FromSeconds(1);
            _callTimer.Tick += delegate
            {
                // Duration counts only in the accepted state, so ringing time is excluded.
                if (_activeCall != null && _activeCall.state == "accepted")
                {
                    // The duration is a count of one-second ticks, not a clock difference, so a
                    // delayed tick shows as a shorter call.
                    _callSeconds++;
                    string d = FormatDuration(_callSeconds);
                    _txtCallTimer.Text = String.Format("Chamada de voz • Duração: {0}", d);
                    // The separate call window may not exist, so its status is updated only when
                    // its text block has been created.
                    if (_txtCallWinStatus != null) _txtCallWinStatus.Text = String.Format("Em chamada • Duração: {0} • {1}", d, (_callMuted ? "Microfone silenciado" : "Microfone ativo"));
                }
            };

            // Runs after every other handler and timer is set up, so an immediate UpdateRequired
            // has a complete window to work with.
            InitAutoUpdate();
            // Loading work that needs the window on screen is left to OnWindowLoadedAsync, after
            // the constructor returns.
            this.Loaded += async delegate { await OnWindowLoadedAsync(); };
        }
    }
}
