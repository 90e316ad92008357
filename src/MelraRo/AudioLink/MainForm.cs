/*
 * Runs a Windows Forms window that finds receiver apps on the local network, keeps a control link
 * to each one and streams a single captured PC audio input to every connected session. Discovery
 * events, a 700 ms timer and user actions all lead to ReconcileAsync, which merges the discovery
 * snapshot into _clients, starts connection attempts when automatic mode is on, and starts or
 * stops capture depending on whether any link is connected. ConnectStateAsync turns a ClientState
 * into a live session registered with the streamer, and HandleConnectionLost and
 * DisconnectAllAsync undo that. Discovery, link and capture-state events reach the UI thread
 * through SafeUi. High-rate streamer counters are stored in fields that a 66 ms timer renders.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;

namespace MelraRo.AudioLink;

public sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once in the constructor; each handler that changes a setting calls Save right away,
    /// so nothing is batched until close.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Built with this PC's ClientId; the constructor has to create it before any scan or probe.
    /// </summary>
    private readonly DeviceDiscovery _discovery;

    private readonly ComboBox _audioDevices = new();
    private readonly LevelMeter _level = new();
    private readonly Label _audioStatus = new();
    private readonly Label _counter = new();

    private readonly ListView _clientsView = new();
    private readonly CheckBox _auto = new();
    private readonly StudioButton _scan = new();
    private readonly StudioButton _manual = new();
    private readonly StudioButton _disconnectAll = new();

    private readonly Label _globalStatus = new();
    private readonly Label _footerStatus = new();
    private readonly Panel _toast = new();
    private readonly Label _toastText = new();
    /// <summary>
    /// Used as a one-shot: its Tick handler stops it and hides the toast 3.2 s after the last
    /// restart.
    /// </summary>
    private readonly System.Windows.Forms.Timer _toastTimer = new() { Interval = 3200 };

    /// <summary>
    /// Drives ReconcileAsync every 700 ms, and that method's _reconciling flag keeps ticks from
    /// overlapping a pass that is still awaiting.
    /// </summary>
    private readonly System.Windows.Forms.Timer _reconcileTimer = new() { Interval = 700 };
    /// <summary>
    /// About 15 renders per second of the values the streamer callbacks leave in the _pending
    /// fields.
    /// </summary>
    private readonly System.Windows.Forms.Timer _visualTimer = new() { Interval = 66 };

    private readonly AudioStreamer _streamer = new();
    /// <summary>
    /// Keyed by device InstanceKey, ignoring case. MoveClientKeyIfNeeded can re-key an entry after
    /// a handshake, so ClientState.Key must always match the dictionary key it is stored under.
    /// </summary>
    private readonly Dictionary<string, ClientState> _clients = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set for the whole of a ReconcileAsync pass, awaits included; any call made meanwhile returns
    /// at once and is not queued.
    /// </summary>
    private bool _reconciling;
    /// <summary>
    /// Set by the first FormClosing; it lets the second Close through and stops further reconcile
    /// passes.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True while LoadAudioDevices refills the combo, so SelectedIndexChanged neither saves a
    /// setting nor restarts capture for changes the code makes itself.
    /// </summary>
    private bool _refreshingAudioDevices;
    /// <summary>
    /// Starts at MinValue, so the first reconcile pass enumerates audio devices; after that, once
    /// every 3 s.
    /// </summary>
    private DateTime _nextAudioRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Back-off after a failed capture start; ReconcileAsync will not call EnsureCapture again
    /// before this time.
    /// </summary>
    private DateTime _nextCaptureRetryUtc = DateTime.MinValue;
    /// <summary>
    /// Written from streamer callbacks on whatever thread raises them and read by RenderTelemetry
    /// through Volatile/Interlocked, with no UI marshalling per packet.
    /// </summary>
    private float _pendingLevel;
    private long _pendingPackets;
    private long _pendingSyncSeen;
    /// <summary>
    /// The -1 values make the first render always differ: a level of 0 differs from -1 by 1, well
    /// over the 0.008 threshold, and 0 packets differs from -1.
    /// </summary>
    private float _lastRenderedLevel = -1f;
    private long _lastRenderedPackets = -1;

    public MainForm()
    {
        // The order below matters: the controls must exist before LoadAudioDevices fills the
        // combo, and WireEvents runs before _auto.Checked is set, so a saved true value fires the
        // CheckedChanged handler here.
        _settings = AppSettings.Load();
        _discovery = new DeviceDiscovery(_settings.ClientId);

        Text = "Vireo Link — PC • edição violeta";
        ClientSize = new Size(980, 650);
        MinimumSize = new Size(860, 590);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = StudioPalette.Background;
        ForeColor = StudioPalette.Text;
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.Sizable;
        DoubleBuffered = true;

        BuildUi();
        LoadAudioDevices();
        WireEvents();
        _auto.Checked = _settings.AutoConnectAndSend;
        UpdateAutoVisual();

        // The saved address gets a direct probe as well as the network-wide scan, so the last
        // device can be reached even when the scan does not find it.
        _discovery.Start();
        _discovery.ScanNow();
        if (IPAddress.TryParse(_settings.SavedAddress, out var savedAddress)) _discovery.Probe(savedAddress);
        _reconcileTimer.Start();
        _visualTimer.Start();
        // After the first show the real screen is known, so the window is fitted there; a scan and
        // an immediate reconcile run instead of waiting for the first timer tick.
        Shown += async (_, _) => { FitWindowToDisplay(); _discovery.ScanNow(); await ReconcileAsync(); };
        // Mono's Windows Forms has no DpiChanged event, so the refit is hooked only where the
        // runtime has it.
        if (Type.GetType("Mono.Runtime") is null) HookDpiChanged();
    }

    /// <summary>
    /// Kept out of line so that Mono never compiles a reference to the event it lacks. The refit
    /// is posted through the message queue so it runs after the current DPI message finishes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HookDpiChanged() => DpiChanged += (_, _) => BeginInvoke(new Action(FitWindowToDisplay));

    /// <summary>
    /// Small work areas get a maximized window; otherwise a Normal window is sized to fit with 40
    /// px to spare. Because width must be at least 1050 to get past the check, the width works out
    /// between 1010 and 1020. A 1920×1040 work area gives 1020×690, centred.
    /// </summary>
    private void FitWindowToDisplay()
    {
        var workArea = Screen.FromControl(this).WorkingArea;
        if (workArea.Height < 720 || workArea.Width < 1050)
        {
            WindowState = FormWindowState.Maximized;
            return;
        }
        if (WindowState == FormWindowState.Normal)
        {
            Width = Math.Min(1020, workArea.Width - 40);
            Height = Math.Min(690, workArea.Height - 40);
            CenterToScreen();
        }
        // Runs on every path except the maximize branch, which relies on the Resize handler to
        // move the toast.
        PositionToast();
    }

    /// <summary>
    /// The root table stacks a 100 px header, a content row that takes the remaining height and an
    /// 82 px footer. The toast is added to the form after the root and is not docked, so it floats
    /// on top and is placed by hand.
    /// </summary>
    private void BuildUi()
    {
        var root = new BufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioPalette.Background,
            Padding = new Padding(14),
            ColumnCount = 1,
            RowCount = 3
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));

        var header = new RoundedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(18, 10, 18, 10) };
        var headerGrid = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
        var headerText = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var eyebrow = NewLabel("STUDIO LINK / PC • EDIÇÃO VIOLETA", 8.5f, StudioPalette.Accent, FontStyle.Bold);
        eyebrow.Dock = DockStyle.Top; eyebrow.Height = 18;
        var title = NewLabel("Áudio automático do PC para seus aplicativos", 16f, StudioPalette.Text, FontStyle.Bold);
        title.Dock = DockStyle.Top; title.Height = 33;
        var subtitle = NewLabel("Abriu o aplicativo na mesma rede: o PC detecta, conecta e começa a enviar sem IP ou botão de conexão.", 8.7f, StudioPalette.Muted);
        subtitle.Dock = DockStyle.Fill;
        // WinForms docks the last-added control first, so adding eyebrow last puts it at the very
        // top, title under it, and lets the Fill subtitle take what is left; changing the add
        // order would reorder the header.
        headerText.Controls.Add(subtitle); headerText.Controls.Add(title); headerText.Controls.Add(eyebrow);
        _globalStatus.Dock = DockStyle.Fill;
        _globalStatus.TextAlign = ContentAlignment.MiddleRight;
        _globalStatus.Font = new Font("Segoe UI Semibold", 10f);
        _globalStatus.ForeColor = StudioPalette.Warning;
        _globalStatus.Text = "●  PROCURANDO";
        headerGrid.Controls.Add(headerText, 0, 0);
        headerGrid.Controls.Add(_globalStatus, 1, 0);
        header.Controls.Add(headerGrid);

        var content = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
        // Audio card on the left (38%) and the clients card on the right (62%).
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
        var left = BuildAudioCard(); left.Margin = new Padding(0, 0, 7, 0);
        var right = BuildClientsCard(); right.Margin = new Padding(7, 0, 0, 0);
        content.Controls.Add(left, 0, 0);
        content.Controls.Add(right, 1, 0);

        var footer = BuildFooter(); footer.Margin = new Padding(0, 10, 0, 0);
        root.Controls.Add(header, 0, 0); root.Controls.Add(content, 0, 1); root.Controls.Add(footer, 0, 2);
        Controls.Add(root);

        _toast.Visible = false;
        _toast.Size = new Size(410, 58);
        _toast.BackColor = StudioPalette.Surface2;
        _toast.Padding = new Padding(14, 8, 14, 8);
        _toastText.Dock = DockStyle.Fill;
        _toastText.ForeColor = StudioPalette.Success;
        _toastText.Font = new Font("Segoe UI Semibold", 9.5f);
        _toastText.TextAlign = ContentAlignment.MiddleLeft;
        _toast.Controls.Add(_toastText);
        Controls.Add(_toast);
        // Keeps the floating toast above the root layout, which was added earlier and would
        // otherwise cover it.
        _toast.BringToFront();
        PositionToast();
        // Keeps the toast pinned near the top-right corner as the window is resized or maximized.
        Resize += (_, _) => PositionToast();
    }

    /// <summary>
    /// Nine rows: eight have fixed heights, and the last takes the remaining height and holds the
    /// explanatory note docked to its bottom.
    /// </summary>
    private RoundedPanel BuildAudioCard()
    {
        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        var grid = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = Color.Transparent };
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        grid.Controls.Add(NewLabel("ENTRADA DE ÁUDIO", 10f, StudioPalette.Accent, FontStyle.Bold), 0, 0);
        grid.Controls.Add(NewLabel("Capturada uma única vez no computador", 9f, StudioPalette.Muted), 0, 1);
        StyleCombo(_audioDevices);
        _audioDevices.Dock = DockStyle.Fill;
        grid.Controls.Add(_audioDevices, 0, 2);
        grid.Controls.Add(NewLabel("NÍVEL AO VIVO", 8.5f, StudioPalette.Muted, FontStyle.Bold), 0, 3);
        _level.Dock = DockStyle.Fill;
        _level.Margin = new Padding(0, 5, 0, 8);
        grid.Controls.Add(_level, 0, 4);
        _audioStatus.Text = "Áudio em espera";
        _audioStatus.ForeColor = StudioPalette.Muted;
        _audioStatus.Font = new Font("Segoe UI Semibold", 10f);
        _audioStatus.Dock = DockStyle.Fill;
        grid.Controls.Add(_audioStatus, 0, 5);
        _counter.Text = "Pacotes: 0  •  sync: aguardando";
        _counter.ForeColor = StudioPalette.Muted;
        _counter.Dock = DockStyle.Fill;
        grid.Controls.Add(_counter, 0, 6);
        // A static description only; nothing here configures the streamer's format.
        grid.Controls.Add(NewLabel("PCM 48 kHz  •  16-bit  •  estéreo  •  blocos de 5 ms", 8.5f, StudioPalette.Muted), 0, 7);
        var note = NewLabel("O mesmo áudio é distribuído para todas as sessões conectadas. Cada sessão mantém seu token e sua sincronização.", 8.5f, StudioPalette.Muted);
        note.Dock = DockStyle.Bottom; note.Height = 48;
        grid.Controls.Add(note, 0, 8);
        card.Controls.Add(grid);
        return card;
    }

    /// <summary>
    /// Row 2 stretches to hold the client list. Row 3 (10 px) gets no control and serves as a
    /// spacer between the list and the buttons.
    /// </summary>
    private RoundedPanel BuildClientsCard()
    {
        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        var grid = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = Color.Transparent };
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        grid.Controls.Add(NewLabel("APARELHOS E APLICATIVOS", 10f, StudioPalette.Accent, FontStyle.Bold), 0, 0);
        grid.Controls.Add(NewLabel("Descoberta contínua • conexão e reconexão automáticas", 9f, StudioPalette.Muted), 0, 1);
        ConfigureClientsView();
        grid.Controls.Add(_clientsView, 0, 2);
        // A CheckBox shown as a button acts as the automatic-mode toggle; its text and colours
        // come from UpdateAutoVisual, not from here.
        _auto.Appearance = Appearance.Button;
        _auto.AutoSize = false;
        _auto.Dock = DockStyle.Fill;
        _auto.TextAlign = ContentAlignment.MiddleCenter;
        _auto.FlatStyle = FlatStyle.Flat;
        _auto.FlatAppearance.BorderSize = 1;
        _auto.Cursor = Cursors.Hand;
        _auto.Font = new Font("Segoe UI Semibold", 9f);
        grid.Controls.Add(_auto, 0, 4);
        var toolGrid = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
        toolGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        toolGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _scan.Text = "PROCURAR AGORA";
        _scan.Dock = DockStyle.Fill;
        _scan.Margin = new Padding(0, 0, 5, 0);
        _manual.Text = "ADICIONAR IP";
        _manual.Dock = DockStyle.Fill;
        _manual.Margin = new Padding(5, 0, 0, 0);
        _manual.NormalColor = Color.FromArgb(17, 31, 44);
        _manual.HoverColor = Color.FromArgb(22, 44, 58);
        toolGrid.Controls.Add(_scan, 0, 0);
        toolGrid.Controls.Add(_manual, 1, 0);
        grid.Controls.Add(toolGrid, 0, 5);
        _disconnectAll.Text = "DESCONECTAR TODOS";
        _disconnectAll.Dock = DockStyle.Fill;
        _disconnectAll.NormalColor = Color.FromArgb(54, 25, 30);
        _disconnectAll.HoverColor = Color.FromArgb(73, 31, 38);
        _disconnectAll.BorderColor = StudioPalette.Danger;
        grid.Controls.Add(_disconnectAll, 0, 6);
        grid.Controls.Add(NewLabel("Discovery 48230  •  TCP 48231  •  UDP 48232", 8.3f, StudioPalette.Muted), 0, 7);
        card.Controls.Add(grid);
        return card;
    }

    private RoundedPanel BuildFooter()
    {
        var footer = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(15, 10, 15, 10) };
        _footerStatus.Dock = DockStyle.Fill;
        _footerStatus.Font = new Font("Segoe UI Semibold", 9.5f);
        _footerStatus.ForeColor = StudioPalette.Text;
        _footerStatus.TextAlign = ContentAlignment.MiddleLeft;
        _footerStatus.Text = "Automação pronta. Abra um aplicativo Vireo compatível na mesma rede.";
        footer.Controls.Add(_footerStatus);
        return footer;
    }

    /// <summary>
    /// Headers are not clickable because RefreshClientList imposes its own row order on every
    /// rebuild.
    /// </summary>
    private void ConfigureClientsView()
    {
        _clientsView.Dock = DockStyle.Fill;
        _clientsView.View = View.Details;
        _clientsView.FullRowSelect = true;
        _clientsView.GridLines = false;
        _clientsView.HideSelection = false;
        _clientsView.BorderStyle = BorderStyle.None;
        _clientsView.BackColor = StudioPalette.Surface2;
        _clientsView.ForeColor = StudioPalette.Text;
        _clientsView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _clientsView.Columns.Add("Dispositivo", 190);
        _clientsView.Columns.Add("Aplicativo", 145);
        _clientsView.Columns.Add("Estado", 170);
    }

    /// <summary>
    /// Keeps the combo in sync with the capture devices. If enumeration throws, the current list
    /// stays. If the new list matches the old one in order and text, it returns without touching
    /// capture, so the 3 s refresh never interrupts audio. Only a real change stops capture;
    /// capture is restarted later by EnsureCapture through ReconcileAsync.
    /// </summary>
    private void LoadAudioDevices()
    {
        IReadOnlyList<string> devices;
        try { devices = AudioStreamer.Devices(); }
        catch { return; }

        if (_audioDevices.Items.Cast<string>().SequenceEqual(devices))
            return;

        // A removed or renamed device must not leave the previous capture running against a stale selection.
        _streamer.StopCapture();

        _refreshingAudioDevices = true;
        try
        {
            // Items are added in the order AudioStreamer.Devices returns them, because
            // EnsureCapture passes the combo index straight to StartCapture as the device index.
            _audioDevices.Items.Clear();
            foreach (var device in devices)
                _audioDevices.Items.Add(device);

            // After Clear the combo has no selection, so EnsureCapture will report that an input
            // must be chosen.
            if (_audioDevices.Items.Count == 0)
            {
                _audioStatus.Text = "Nenhuma entrada de áudio encontrada";
                _audioStatus.ForeColor = StudioPalette.Danger;
                return;
            }

            // The saved name is matched ignoring case; the first match wins here, before the
            // duplicate check below can cancel it.
            var restored = -1;
            if (!string.IsNullOrWhiteSpace(_settings.AudioDeviceName))
            {
                for (var i = 0; i < _audioDevices.Items.Count; i++)
                {
                    if (string.Equals(_audioDevices.Items[i]?.ToString(), _settings.AudioDeviceName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        restored = i;
                        break;
                    }
                }
            }

            // Duplicate endpoint labels are rejected: forcing index zero could capture
            // the wrong physical input after Windows reorders devices between boots.
            if (restored >= 0 && devices.Count(x => string.Equals(x, _settings.AudioDeviceName, StringComparison.OrdinalIgnoreCase)) > 1)
                restored = -1;
            // Writing -1 clears the selection, and with the guard flag still set the handler
            // ignores it. For example, if two endpoints share the saved label, nothing is selected
            // and the user is asked to choose.
            _audioDevices.SelectedIndex = restored;
            if (restored < 0)
                _audioStatus.Text = "Selecione a entrada de áudio deste PC";
        }
        finally { _refreshingAudioDevices = false; }
    }

    private void WireEvents()
    {
        _audioDevices.SelectedIndexChanged += (_, _) =>
        {
            // Ignores changes made while the combo is being refilled.
            if (_refreshingAudioDevices) return;
            if (_audioDevices.SelectedItem is not string selected) return;
            _settings.AudioDeviceName = selected;
            _settings.Save();
            // The choice is saved even with no sessions; capture only restarts while someone is
            // connected. Otherwise the new index is used the next time EnsureCapture runs.
            if (ConnectedCount() > 0) RestartCaptureForSelection();
        };

        // Turning automatic mode on triggers a scan and a reconcile at once. Turning it off does
        // not drop existing links; it only stops ReconcileAsync from starting new attempts.
        _auto.CheckedChanged += async (_, _) =>
        {
            _settings.AutoConnectAndSend = _auto.Checked;
            _settings.Save();
            UpdateAutoVisual();
            if (_auto.Checked)
            {
                _discovery.ScanNow();
                await ReconcileAsync();
            }
        };

        _scan.Click += async (_, _) =>
        {
            // Clearing the busy flag makes entries that another PC held eligible for automatic
            // attempts again; nothing else clears it.
            foreach (var state in _clients.Values)
            {
                state.BlockedByOtherPc = false;
            }
            // Refreshes the audio list now instead of waiting for the 3 s throttle in
            // ReconcileAsync.
            LoadAudioDevices();
            _discovery.ScanNow();
            if (IPAddress.TryParse(_settings.SavedAddress, out var savedAddress)) _discovery.Probe(savedAddress);
            _footerStatus.Text = "Procurando aplicativos Vireo na rede…";
            await ReconcileAsync();
        };

        _manual.Click += async (_, _) =>
        {
            // The dialog is disposed when the handler ends. The connection is attempted only on OK
            // with a resolved target.
            using var dialog = new ManualConnectDialog();
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Target is null) return;
            await ConnectManualAsync(dialog.Target);
        };

        _disconnectAll.Click += async (_, _) =>
        {
            // Automatic mode is switched off first, which also saves that setting; otherwise the
            // next reconcile tick would reconnect every device that was just disconnected.
            _auto.Checked = false;
            await DisconnectAllAsync();
        };

        // A full device list always reconciles, and ReconcileAsync itself decides whether to
        // connect. A single sighting reconciles only in automatic mode.
        _discovery.DevicesChanged += devices => SafeUi(() => { MergeDiscovery(devices); RefreshClientList(); _ = ReconcileAsync(); });
        _discovery.DeviceSeen += device => SafeUi(() =>
        {
            UpsertDevice(device);
            RefreshClientList();
            if (_auto.Checked) _ = ReconcileAsync();
        });

        // These three fire at packet rate, so they only store the latest value; RenderTelemetry
        // shows it on the visual timer.
        _streamer.LevelChanged += value => Volatile.Write(ref _pendingLevel, value);
        _streamer.PacketsSentChanged += count => Interlocked.Exchange(ref _pendingPackets, count);
        _streamer.SyncRequestsChanged += count => Interlocked.Exchange(ref _pendingSyncSeen, count);
        _streamer.SendHealthChanged += (drops, failures) => SafeUi(() =>
        {
            // Shows a warning only when drops or failures are positive; the next RefreshStatusText
            // call overwrites the text.
            if (drops <= 0 && failures <= 0) return;
            _audioStatus.Text = $"Áudio degradado • fila {drops} • envio {failures}";
            _audioStatus.ForeColor = StudioPalette.Warning;
        });
        _streamer.CaptureStateChanged += (running, error) => SafeUi(() =>
        {
            SetCaptureStateOnLinks(running, error);
            // A capture failure that carries an error sets a 2 s back-off before ReconcileAsync
            // tries EnsureCapture again.
            if (!running && !string.IsNullOrWhiteSpace(error))
            {
                _audioStatus.Text = "Falha na captura de áudio";
                _audioStatus.ForeColor = StudioPalette.Danger;
                _footerStatus.Text = error!;
                _nextCaptureRetryUtc = DateTime.UtcNow.AddSeconds(2);
            }
            RefreshStatusText();
        });

        // The async tick handler awaits nothing shared; the _reconciling guard keeps overlapping
        // ticks from running a second pass.
        _reconcileTimer.Tick += async (_, _) => await ReconcileAsync();
        _visualTimer.Tick += (_, _) => RenderTelemetry();
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); _toast.Visible = false; };

        // The first close is cancelled so the links can be disconnected asynchronously; Close is
        // then called again, and this handler returns at once because _closing is already set.
        FormClosing += async (_, e) =>
        {
            if (_closing) return;
            e.Cancel = true;
            _closing = true;
            _reconcileTimer.Stop();
            await DisconnectAllAsync();
            e.Cancel = false;
            Close();
        };
    }

    /// <summary>
    /// Updates or adds every device in the snapshot, then drops entries that are neither connected
    /// nor connecting and whose key is missing from the snapshot, including entries marked busy.
    /// The ToList copy lets entries be removed while looping.
    /// </summary>
    private void MergeDiscovery(IReadOnlyList<DiscoveredDevice> devices)
    {
        var liveKeys = new HashSet<string>(devices.Select(x => x.InstanceKey), StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices) UpsertDevice(device);
        foreach (var pair in _clients.ToList())
        {
            var state = pair.Value;
            if (state.Link?.IsConnected != true && !state.Connecting && !liveKeys.Contains(pair.Key))
                _clients.Remove(pair.Key);
        }
    }

    /// <summary>
    /// An existing entry keeps its link, session and flags but takes the fresh device data;
    /// otherwise a new entry is stored under the device's InstanceKey.
    /// </summary>
    private ClientState UpsertDevice(DiscoveredDevice device)
    {
        if (_clients.TryGetValue(device.InstanceKey, out var existing))
        {
            existing.Device = device;
            // Rediscovery resets the label to "Detectado" only for idle states, so "Conectando…",
            // "Ocupado" and live sessions keep their status.
            if (existing.Link is null && !existing.Connecting && !existing.BlockedByOtherPc) existing.Status = "Detectado";
            return existing;
        }

        // A new entry starts as "Detectado" with NextAttemptUtc at MinValue, so the next automatic
        // pass can try it at once.
        var created = new ClientState(device.InstanceKey, device);
        _clients[created.Key] = created;
        return created;
    }

    /// <summary>
    /// Runs one pass: refreshes the audio devices at most every 3 s, merges discovery, starts
    /// attempts, matches capture to the connection count, then redraws. A call arriving while a
    /// pass is awaiting is dropped, and the next timer tick, at most 700 ms later, picks up the
    /// work.
    /// </summary>
    private async Task ReconcileAsync()
    {
        if (_reconciling || _closing) return;
        _reconciling = true;
        try
        {
            if (DateTime.UtcNow >= _nextAudioRefreshUtc)
            {
                _nextAudioRefreshUtc = DateTime.UtcNow.AddSeconds(3);
                LoadAudioDevices();
            }

            MergeDiscovery(_discovery.Snapshot());
            if (_auto.Checked)
            {
                // An entry qualifies if it is online, not connected, not already connecting, not
                // busy elsewhere and past its back-off time. ToArray starts every attempt before
                // the single await, so the attempts run at the same time.
                var tasks = _clients.Values
                    .Where(x => x.Device.IsOnline && x.Link?.IsConnected != true && !x.Connecting && !x.BlockedByOtherPc && DateTime.UtcNow >= x.NextAttemptUtc)
                    .Select(x => ConnectStateAsync(x, enforceExpectedDeviceId: true))
                    .ToArray();
                if (tasks.Length > 0)
                    await Task.WhenAll(tasks);
            }

            // Capture follows the connections: start when at least one link is up and the retry
            // back-off has passed, stop when none are left.
            if (ConnectedCount() > 0)
            {
                if (!_streamer.IsCapturing && DateTime.UtcNow >= _nextCaptureRetryUtc)
                    EnsureCapture();
            }
            else if (_streamer.IsCapturing)
            {
                _streamer.StopCapture();
            }

            RefreshClientList();
            RefreshStatusText();
        }
        finally { _reconciling = false; }
    }

    /// <summary>
    /// Connects one entry. Connecting is set before the first await so concurrent reconcile passes
    /// skip the entry. Each attempt uses a new ControlLink whose events are filtered by identity,
    /// so a discarded link cannot change the entry. enforceExpectedDeviceId passes the discovered
    /// DeviceId for the handshake to check; manual entries pass null because their placeholder has
    /// no real id.
    /// </summary>
    private async Task ConnectStateAsync(ClientState state, bool enforceExpectedDeviceId)
    {
        if (state.Connecting || state.Link?.IsConnected == true)
            return;

        state.Connecting = true;
        state.Status = "Conectando…";
        state.LastError = null;
        RefreshClientList();

        var link = new ControlLink();
        // Handlers are attached before connecting, but they do nothing until state.Link is this
        // link, which happens only on success.
        AttachLinkEvents(state, link);
        try
        {
            var result = await link.ConnectAsync(
                state.Device.Address,
                state.Device.ControlPort,
                _settings.ClientId,
                _settings.ClientName,
                enforceExpectedDeviceId ? state.Device.DeviceId : null,
                state.Device.AppName);

            // DisconnectAllAsync clears Connecting, so an attempt it overtook is dropped here.
            if (!state.Connecting)
            {
                link.Dispose();
                return;
            }
            state.Connecting = false;
            // Busy replies mark the entry as blocked, which keeps automatic passes away until the
            // scan button clears the flag. Other failures retry after 1.2 s.
            if (!result.Success || result.Session is null)
            {
                link.Dispose();
                state.Status = result.Busy ? "Ocupado" : "Aguardando";
                state.BlockedByOtherPc = result.Busy;
                state.LastError = result.Message;
                state.NextAttemptUtc = DateTime.UtcNow.AddSeconds(result.Busy ? 2.5 : 1.2);
                RefreshClientList();
                RefreshStatusText();
                return;
            }

            var session = result.Session;
            state.Link = link;
            state.SessionId = session.SessionId;
            state.ConnectedAtUtc = DateTime.UtcNow;
            state.Status = "Conectado";
            state.LastError = null;
            state.NextAttemptUtc = DateTime.MinValue;

            // The entry is rebuilt from the identity the session reports, so a manual placeholder
            // or a stale discovery record takes the real id, name and ports, and may be re-keyed
            // next.
            var realDevice = new DiscoveredDevice(
                session.DeviceId,
                session.DeviceName,
                session.AppName,
                session.Address,
                session.ControlPort,
                session.AudioPort,
                DateTime.UtcNow);
            state.Device = realDevice;
            MoveClientKeyIfNeeded(state, realDevice.InstanceKey);

            // The last successful device is saved so the next start can probe its address
            // directly.
            _settings.SavedDeviceId = session.DeviceId;
            _settings.SavedDeviceName = session.DeviceName;
            _settings.SavedAddress = session.Address.ToString();
            _settings.SavedControlPort = session.ControlPort;
            _settings.Save();

            // The session is registered with the streamer before capture starts, so it is in the
            // audio fan-out from the first captured block; the link is then told whether capture
            // is running.
            _streamer.AddOrUpdateSession(session);
            EnsureCapture();
            link.SetCaptureState(_streamer.IsCapturing);
            ShowConnectionToast(session.DeviceName, session.AppName);
            RefreshClientList();
            RefreshStatusText();
        }
        catch (Exception ex)
        {
            state.Connecting = false;
            state.Status = "Aguardando";
            state.LastError = ex.Message;
            state.NextAttemptUtc = DateTime.UtcNow.AddSeconds(1.5);
            link.Dispose();
            RefreshClientList();
            RefreshStatusText();
        }
    }

    /// <summary>
    /// Each handler captures this state and link and checks state.Link against link, so events from
    /// a link that was replaced or dropped are ignored.
    /// </summary>
    private void AttachLinkEvents(ClientState state, ControlLink link)
    {
        link.HeartbeatLatencyChanged += milliseconds => SafeUi(() =>
        {
            if (state.Link != link) return;
            state.HeartbeatMs = milliseconds;
            RefreshClientList();
        });
        link.ConnectionLost += message => SafeUi(() => HandleConnectionLost(state, link, message));
    }

    /// <summary>
    /// Ignores a link that is no longer current. The session is removed from the streamer first so
    /// no more audio is sent to it, the entry is reset for a retry after 1 s, and capture stops if
    /// this was the last connection. In automatic mode a reconcile runs right away instead of
    /// waiting for the timer.
    /// </summary>
    private void HandleConnectionLost(ClientState state, ControlLink link, string message)
    {
        if (state.Link != link) return;
        if (!string.IsNullOrWhiteSpace(state.SessionId))
            _streamer.RemoveSession(state.SessionId!);
        state.Link = null;
        state.SessionId = null;
        state.Connecting = false;
        state.Status = "Reconectando…";
        state.LastError = message;
        state.HeartbeatMs = -1;
        state.NextAttemptUtc = DateTime.UtcNow.AddSeconds(1.0);
        link.Dispose();
        if (ConnectedCount() == 0) _streamer.StopCapture();
        RefreshClientList();
        RefreshStatusText();
        if (_auto.Checked) _ = ReconcileAsync();
    }

    private void MoveClientKeyIfNeeded(ClientState state, string newKey)
    {
        // A manual entry keyed by its placeholder id moves to the real InstanceKey after the
        // handshake. An idle entry already found under that key is replaced by this one. A
        // connected occupant wins, and this entry stays under its old key with its Key left
        // unchanged.
        if (string.Equals(state.Key, newKey, StringComparison.OrdinalIgnoreCase)) return;
        var oldKey = state.Key;
        if (_clients.TryGetValue(newKey, out var occupant) && !ReferenceEquals(occupant, state))
        {
            // The manual placeholder represents exactly this endpoint until TCP
            // handshake has revealed its stable device identity. If another live
            // state already occupies the endpoint, keep the old key and avoid
            // destroying an established session or its event handlers.
            if (occupant.Link is null)
            {
                _clients.Remove(newKey);
            }
            else
            {
                return;
            }
        }
        _clients.Remove(oldKey);
        state.Key = newKey;
        _clients[newKey] = state;
    }

    /// <summary>
    /// Builds a placeholder device from the dialog result, using the address text as the name, a
    /// generic app name and the protocol's default audio port. UpsertDevice reuses an entry already
    /// stored under the same key. The attempt skips the device-id check, and the real identity
    /// comes from the handshake.
    /// </summary>
    private async Task ConnectManualAsync(ManualTarget target)
    {
        var device = new DiscoveredDevice(
            $"manual-{target.Address}-{target.ControlPort}",
            target.Address.ToString(),
            "Vireo App",
            target.Address,
            target.ControlPort,
            LinkProtocol.AudioPort,
            DateTime.UtcNow);
        var state = UpsertDevice(device);
        _footerStatus.Text = $"Conectando manualmente a {target.Address}:{target.ControlPort}…";
        await ConnectStateAsync(state, enforceExpectedDeviceId: false);
    }

    /// <summary>
    /// Starts capture only when there is a connection and a selected input. The combo index is used
    /// as the capture device index. Success clears the retry back-off and failure sets it to 2 s;
    /// either way every connected link is told the outcome.
    /// </summary>
    private void EnsureCapture()
    {
        if (ConnectedCount() <= 0) return;
        if (_audioDevices.SelectedIndex < 0)
        {
            _audioStatus.Text = "Selecione uma entrada de áudio";
            _audioStatus.ForeColor = StudioPalette.Warning;
            SetCaptureStateOnLinks(false, "Nenhuma entrada de áudio selecionada.");
            return;
        }

        try
        {
            _streamer.StartCapture(_audioDevices.SelectedIndex);
            _nextCaptureRetryUtc = DateTime.MinValue;
            SetCaptureStateOnLinks(true);
        }
        catch (Exception ex)
        {
            _nextCaptureRetryUtc = DateTime.UtcNow.AddSeconds(2);
            _audioStatus.Text = "Falha ao abrir a entrada de áudio";
            _audioStatus.ForeColor = StudioPalette.Danger;
            _footerStatus.Text = ex.Message;
            SetCaptureStateOnLinks(false, ex.Message);
        }
    }

    /// <summary>
    /// Stops the current capture and restarts it on the newly selected index, only while sessions
    /// exist.
    /// </summary>
    private void RestartCaptureForSelection()
    {
        if (ConnectedCount() <= 0) return;
        _streamer.StopCapture();
        EnsureCapture();
    }

    /// <summary>
    /// Only links that report connected are notified; idle or connecting entries are skipped.
    /// </summary>
    private void SetCaptureStateOnLinks(bool running, string? error = null)
    {
        foreach (var state in _clients.Values)
        {
            if (state.Link?.IsConnected == true)
                state.Link.SetCaptureState(running, error);
        }
    }

    /// <summary>
    /// Links are collected before the entries are cleared, and Distinct sends one disconnect per
    /// link. Every entry is reset before the first await, so any ConnectionLost that follows fails
    /// the identity check, and any attempt still running sees Connecting false and discards its
    /// result. Disconnect errors are swallowed and each link is disposed anyway.
    /// </summary>
    private async Task DisconnectAllAsync()
    {
        var links = _clients.Values
            .Select(x => x.Link)
            .Where(x => x is not null)
            .Cast<ControlLink>()
            .Distinct()
            .ToList();
        // Audio stops before any link is told to disconnect.
        _streamer.Stop();
        foreach (var state in _clients.Values)
        {
            state.Link = null;
            state.SessionId = null;
            state.Connecting = false;
            state.HeartbeatMs = -1;
            state.Status = "Desconectado";
        }
        foreach (var link in links)
        {
            try { await link.DisconnectAsync(); } catch { }
            link.Dispose();
        }
        RefreshClientList();
        RefreshStatusText();
    }

    /// <summary>
    /// Counts entries whose link reports connected; an entry that is only connecting does not
    /// count.
    /// </summary>
    private int ConnectedCount() => _clients.Values.Count(x => x.Link?.IsConnected == true);

    /// <summary>
    /// Rebuilds the whole list each time inside BeginUpdate/EndUpdate. Connected rows come first,
    /// then connecting ones, then the rest by device name and app name, ignoring case.
    /// </summary>
    private void RefreshClientList()
    {
        var rows = _clients.Values
            .OrderByDescending(x => x.Link?.IsConnected == true)
            .ThenByDescending(x => x.Connecting)
            .ThenBy(x => x.Device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Device.AppName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _clientsView.BeginUpdate();
        try
        {
            _clientsView.Items.Clear();
            foreach (var state in rows)
            {
                var status = state.Status;
                // A connected row shows its heartbeat rounded to whole milliseconds, so 41.6 shows
                // as "Conectado • 42 ms". An idle row with an error shows its status plus the
                // error cut to 36 characters.
                if (state.Link?.IsConnected == true && state.HeartbeatMs >= 0)
                    status = $"Conectado • {state.HeartbeatMs:0} ms";
                else if (!string.IsNullOrWhiteSpace(state.LastError) && state.Link is null && !state.Connecting)
                    status = state.Status + " • " + Shorten(state.LastError, 36);

                var item = new ListViewItem(state.Device.Name);
                item.SubItems.Add(state.Device.AppName);
                item.SubItems.Add(status);
                // Tag holds the dictionary key, not the ClientState itself.
                item.Tag = state.Key;
                if (state.Link?.IsConnected == true) item.ForeColor = StudioPalette.Success;
                else if (state.Connecting) item.ForeColor = StudioPalette.Warning;
                else item.ForeColor = StudioPalette.Text;
                _clientsView.Items.Add(item);
            }
        }
        finally { _clientsView.EndUpdate(); }
    }

    /// <summary>
    /// Chooses one of three header states: connected (with streaming or waiting audio), devices
    /// online but none connected, or nothing online (searching or paused). The footer changes only
    /// in the streaming case, so other branches leave any earlier error message in place. One
    /// connection reads "1 CONECTADO" and three read "3 CONECTADOS".
    /// </summary>
    private void RefreshStatusText()
    {
        var connected = ConnectedCount();
        var discovered = _clients.Values.Count(x => x.Device.IsOnline);

        if (connected > 0)
        {
            _globalStatus.Text = $"●  {connected} CONECTADO{(connected == 1 ? "" : "S")}";
            _globalStatus.ForeColor = StudioPalette.Success;
            if (_streamer.IsCapturing)
            {
                _audioStatus.Text = $"Transmitindo para {connected} aparelho{(connected == 1 ? "" : "s")}";
                _audioStatus.ForeColor = StudioPalette.Success;
                _footerStatus.Text = "Conexão automática ativa. Novos aplicativos compatíveis entram sem interromper o áudio atual.";
            }
            else
            {
                _audioStatus.Text = "Aparelhos conectados • áudio aguardando";
                _audioStatus.ForeColor = StudioPalette.Warning;
            }
        }
        else if (discovered > 0)
        {
            _globalStatus.Text = "●  CONECTANDO";
            _globalStatus.ForeColor = StudioPalette.Warning;
            _audioStatus.Text = "Áudio em espera";
            _audioStatus.ForeColor = StudioPalette.Muted;
        }
        else
        {
            _globalStatus.Text = _auto.Checked ? "●  PROCURANDO" : "●  AUTOMÁTICO PAUSADO";
            _globalStatus.ForeColor = _auto.Checked ? StudioPalette.Warning : StudioPalette.Muted;
            _audioStatus.Text = "Áudio em espera";
            _audioStatus.ForeColor = StudioPalette.Muted;
        }
    }

    /// <summary>
    /// Repaints the meter only when the level moves by at least 0.008, and rewrites the counter
    /// only when the packet count changes. The sync indicator is read only then, so a sync change
    /// with no new packets shows at the next packet.
    /// </summary>
    private void RenderTelemetry()
    {
        var level = Volatile.Read(ref _pendingLevel);
        if (Math.Abs(level - _lastRenderedLevel) >= 0.008f)
        {
            _level.Value = level;
            _lastRenderedLevel = level;
        }
        var packets = Interlocked.Read(ref _pendingPackets);
        if (packets != _lastRenderedPackets)
        {
            var seen = Interlocked.Read(ref _pendingSyncSeen);
            _counter.Text = $"Pacotes: {packets:N0}  •  sync: {(seen > 0 ? "ok" : "aguardando")}";
            _lastRenderedPackets = packets;
        }
    }

    /// <summary>
    /// Also refreshes the header, because with no device online its text depends on whether
    /// automatic mode is on.
    /// </summary>
    private void UpdateAutoVisual()
    {
        if (_auto.Checked)
        {
            _auto.Text = "AUTOMÁTICO: ATIVADO";
            _auto.BackColor = Color.FromArgb(16, 59, 73);
            _auto.ForeColor = StudioPalette.Accent;
            _auto.FlatAppearance.BorderColor = StudioPalette.Accent;
        }
        else
        {
            _auto.Text = "AUTOMÁTICO: PAUSADO";
            _auto.BackColor = StudioPalette.Surface2;
            _auto.ForeColor = StudioPalette.Muted;
            _auto.FlatAppearance.BorderColor = StudioPalette.Border;
        }
        RefreshStatusText();
    }

    /// <summary>
    /// Stop followed by Start restarts the 3.2 s interval, so a second connection shortly after the
    /// first keeps the toast up for a full period.
    /// </summary>
    private void ShowConnectionToast(string deviceName, string appName)
    {
        _toastText.Text = "✓ " + deviceName + " conectado — " + appName;
        _toast.Visible = true;
        _toast.BringToFront();
        PositionToast();
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// Places the toast 22 px from the top and 22 px from the right edge, never less than 12 px
    /// from the left. A 980 px client width with the 410 px toast gives x = 548.
    /// </summary>
    private void PositionToast()
    {
        if (_toast.IsDisposed) return;
        _toast.Location = new Point(Math.Max(12, ClientSize.Width - _toast.Width - 22), 22);
    }

    /// <summary>
    /// Keeps the result at max characters including the ellipsis: a 50-character message with max
    /// 36 becomes its first 35 characters plus "…". Math.Max keeps at least one character when max
    /// is 1 or less.
    /// </summary>
    private static string Shorten(string value, int max) => value.Length <= max ? value : value.Substring(0, Math.Max(1, max - 1)) + "…";

    /// <summary>
    /// Marshals to the UI thread without blocking. Calls after disposal are skipped, and so are
    /// calls while there is no window handle (InvokeRequired is then false on any thread), because
    /// their BeginInvoke fails and is ignored.
    /// </summary>
    private void SafeUi(Action action)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired || !IsHandleCreated)
        {
            try { BeginInvoke(action); } catch { }
            return;
        }
        action();
    }

    private static void StyleCombo(ComboBox combo)
    {
        // DropDownList allows no free text, so SelectedItem is always one of the enumerated device
        // names.
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FlatStyle = FlatStyle.Flat;
        combo.BackColor = StudioPalette.Surface2;
        combo.ForeColor = StudioPalette.Text;
        combo.Font = new Font("Segoe UI", 10f);
    }

    /// <summary>
    /// AutoEllipsis cuts long text with "…" instead of wrapping, and left-right anchoring stretches
    /// the label across its table cell.
    /// </summary>
    private static Label NewLabel(string text, float size, Color color, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        ForeColor = color,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size, style),
        AutoEllipsis = true,
        Anchor = AnchorStyles.Left | AnchorStyles.Right
    };

    /// <summary>
    /// Timers are disposed first so no tick runs against disposed parts; every link still held by
    /// an entry is disposed as well.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _reconcileTimer.Dispose();
            _visualTimer.Dispose();
            _toastTimer.Dispose();
            _discovery.Dispose();
            _streamer.Dispose();
            foreach (var state in _clients.Values)
                state.Link?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Mutable per-entry state held in _clients. Link is non-null only after a successful
    /// handshake. HeartbeatMs of -1 means no reading yet. NextAttemptUtc at MinValue means the
    /// entry can be tried at once. BlockedByOtherPc is set by a busy reply and cleared only by the
    /// scan button.
    /// </summary>
    private sealed class ClientState
    {
        public ClientState(string key, DiscoveredDevice device)
        {
            Key = key;
            Device = device;
        }

        public string Key { get; set; }
        public DiscoveredDevice Device { get; set; }
        public ControlLink? Link { get; set; }
        public string? SessionId { get; set; }
        public bool Connecting { get; set; }
        public bool BlockedByOtherPc { get; set; }
        public string Status { get; set; } = "Detectado";
        public string? LastError { get; set; }
        public DateTime ConnectedAtUtc { get; set; }
        public DateTime NextAttemptUtc { get; set; } = DateTime.MinValue;
        public double HeartbeatMs { get; set; } = -1;
    }

    /// <summary>
    /// What the dialog hands back: an IPv4 address and the control port to connect to.
    /// </summary>
    private sealed record ManualTarget(IPAddress Address, int ControlPort);

    /// <summary>
    /// Modal dialog that turns typed input into a ManualTarget. The connect button has DialogResult
    /// None, so the dialog stays open while ResolveAsync awaits DNS; it closes with OK only after a
    /// target is set. Enter triggers connect and Esc cancels.
    /// </summary>
    private sealed class ManualConnectDialog : Form
    {
        public ManualTarget? Target { get; private set; }
        private readonly TextBox _host = new();
        private readonly NumericUpDown _port = new();
        public ManualConnectDialog()
        {
            Text = "Adicionar manualmente";
            ClientSize = new Size(430, 190);
            // Setting both limits to the outer size that results from ClientSize fixes the dialog
            // at that size.
            MinimumSize = MaximumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = StudioPalette.Background;
            ForeColor = StudioPalette.Text;
            Font = new Font("Segoe UI", 10f);

            var label = NewLabel("IP, nome do computador/celular ou link sola://pair", 9f, StudioPalette.Muted);
            label.SetBounds(20, 18, 385, 24);
            _host.SetBounds(20, 48, 390, 31);
            _host.BackColor = StudioPalette.Surface2;
            _host.ForeColor = StudioPalette.Text;
            _host.BorderStyle = BorderStyle.FixedSingle;
            var portLabel = NewLabel("Porta TCP", 9f, StudioPalette.Muted);
            portLabel.SetBounds(20, 92, 90, 24);
            _port.SetBounds(112, 90, 110, 30);
            // The port is limited to 1–65535 and defaults to the protocol's control port; it is
            // ignored when a pair link supplies its own.
            _port.Minimum = 1; _port.Maximum = 65535; _port.Value = LinkProtocol.ControlPort;
            _port.BackColor = StudioPalette.Surface2;
            _port.ForeColor = StudioPalette.Text;
            var connect = new Button { Text = "CONECTAR", DialogResult = DialogResult.None, BackColor = StudioPalette.Surface2, ForeColor = StudioPalette.Accent, FlatStyle = FlatStyle.Flat };
            connect.FlatAppearance.BorderColor = StudioPalette.Accent;
            connect.SetBounds(280, 135, 130, 36);
            connect.Click += async (_, _) => await ResolveAsync();
            var cancel = new Button { Text = "CANCELAR", DialogResult = DialogResult.Cancel, BackColor = StudioPalette.Surface2, ForeColor = StudioPalette.Text, FlatStyle = FlatStyle.Flat };
            cancel.FlatAppearance.BorderColor = StudioPalette.Border;
            cancel.SetBounds(140, 135, 125, 36);
            Controls.Add(label); Controls.Add(_host); Controls.Add(portLabel); Controls.Add(_port); Controls.Add(cancel); Controls.Add(connect);
            CancelButton = cancel; AcceptButton = connect;
        }

        /// <summary>
        /// Tries the input in order: a pair link, an IPv4 literal, then a DNS lookup taking the
        /// first IPv4 result. An IPv6 literal fails the family check, its lookup returns only that
        /// IPv6 address, and the user is told it could not be found. Lookup errors are swallowed
        /// into that same message.
        /// </summary>
        private async Task ResolveAsync()
        {
            var value = _host.Text.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                MessageBox.Show(this, "Informe o IP ou link do aparelho.", "Vireo Audio Link");
                return;
            }

            if (TryParsePairLink(value, out var pairAddress, out var pairPort))
            {
                Target = new ManualTarget(pairAddress, pairPort);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            IPAddress? address = null;
            if (IPAddress.TryParse(value, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                address = ip;
            }
            else
            {
                try
                {
                    var addresses = await Dns.GetHostAddressesAsync(value);
                    address = addresses.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                }
                catch { }
            }

            if (address is null)
            {
                MessageBox.Show(this, "Não foi possível localizar esse endereço.", "Vireo Audio Link");
                return;
            }

            Target = new ManualTarget(address, (int)_port.Value);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Accepts only an absolute URI with the "sola" scheme (any case) whose query has a host
        /// that is an IPv4 literal; host names are rejected. Query keys ignore case, parts without
        /// "=" are skipped, and values may contain "=". A missing, non-numeric or out-of-range port
        /// such as port=70000 leaves the protocol default, not the dialog's numeric field.
        /// </summary>
        private static bool TryParsePairLink(string value, out IPAddress address, out int port)
        {
            address = IPAddress.None;
            port = LinkProtocol.ControlPort;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, "sola", StringComparison.OrdinalIgnoreCase))
                return false;
            var values = uri.Query.TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split('=', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => Uri.UnescapeDataString(parts[0]), parts => Uri.UnescapeDataString(parts[1]), StringComparer.OrdinalIgnoreCase);
            if (!values.TryGetValue("host", out var host) ||
                !IPAddress.TryParse(host, out var parsedAddress) ||
                parsedAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;
            if (values.TryGetValue("port", out var portText) && int.TryParse(portText, out var parsedPort) && parsedPort is > 0 and <= 65535)
                port = parsedPort;
            address = parsedAddress;
            return true;
        }
    }
}
