/*
 * Runs the technician console window that asks a client device for remote access and then shows
 * and drives the approved session. A support code is sent with a request for view and control, and
 * the window polls until the client approves or refuses. On approval it opens a remote channel
 * that delivers JPEG frames and accepts JSON input, plus a tools object for chat and files.
 * _activeCode and _technicianToken are set when a request succeeds; _channel and _tools are set on
 * approval. The End button clears all four, while a channel close alone clears only the channel
 * and tools. Full screen hides the window chrome and shows a floating menu that can be dragged,
 * pinned or auto-hidden.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LorlaTec.Contracts;
using LorlaTec.SessionUI;
using Input = System.Windows.Input;

namespace LorlaTec.Technician;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles every server call for this window; its BaseAddress is also used when the feature and
    /// channel connections are opened.
    /// </summary>
    private readonly LorlaTecApi _api = new(EndpointConfiguration.Resolve());
    /// <summary>
    /// Cancelled when the window closes, which stops the consent polling loop and any request still
    /// waiting on this token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Per-session token returned by the access request; polling, the channel and ending the
    /// session all use it instead of the login's AccessToken.
    /// </summary>
    private string? _technicianToken;
    private TechnicianSession _technicianSession;
    private bool _languageLoaded;
    private RemoteChannel? _channel;
    /// <summary>
    /// Trimmed code of the request that is being polled or served; null when there is no request.
    /// </summary>
    private string? _activeCode;
    /// <summary>
    /// Whether input is sent right now; ControlModeButton_Click only sets it to true when
    /// _controlGranted is true.
    /// </summary>
    private bool _controlAllowed;
    /// <summary>
    /// Whether the client granted control for this session, as reported by the last approved poll.
    /// </summary>
    private bool _controlGranted;
    /// <summary>
    /// Set when Escape leaves full screen, so that the matching KeyUp is swallowed rather than
    /// forwarded to the remote machine.
    /// </summary>
    private bool _skipEscapeKeyUp;
    private bool _isFullScreen;
    /// <summary>
    /// Window settings saved on entering full screen and put back on leaving it.
    /// </summary>
    private WindowState _restoreWindowState;
    private WindowStyle _restoreWindowStyle;
    private ResizeMode _restoreResizeMode;
    /// <summary>
    /// Fires 2.5 s after the last ShowFloatingMenu call and may then collapse the floating menu.
    /// </summary>
    private readonly DispatcherTimer _menuHideTimer;
    private bool _autoHideEnabled;
    /// <summary>
    /// Pinned and auto-hide never turn on together; the menu starts pinned with auto-hide off.
    /// </summary>
    private bool _isMenuPinned = true;
    private bool _isMenuDragging;
    /// <summary>
    /// Distance from the menu's top-left corner to the pointer at drag start, so the menu does not
    /// jump under the cursor.
    /// </summary>
    private Point _menuDragOffset;
    /// <summary>
    /// True scales the image uniformly into the viewer; false shows it at natural size with
    /// scrollbars.
    /// </summary>
    private bool _fitToWindow = true;
    /// <summary>
    /// Stopwatch timestamp of the last pointer move that was sent; it starts at zero, so the first
    /// move always passes.
    /// </summary>
    private long _lastPointerSendTimestamp;
    private SessionTools? _tools;

    public MainWindow(TechnicianSession technicianSession)
    {
        InitializeComponent();
        ApplicationVersionText.Text = $"Versão {CurrentVersion()}";
        var language = LanguagePreferences.Resolve();
        LanguagePreferences.ApplyCulture(language);
        LanguagePicker.ItemsSource = LanguagePreferences.Supported;
        LanguagePicker.SelectedItem = language;
        _languageLoaded = true;
        _technicianSession = technicianSession;
        AuthenticatedTechnicianText.Text = technicianSession.DisplayName;
        HeaderTechnicianName.Text = technicianSession.DisplayName;
        // With three words in the display name, the initials are the first letters of the first
        // and last word, for example "Alpha Beta Gamma" gives "AG". One word gives one letter. A
        // blank name gives "TA".
        var parts = technicianSession.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        TechnicianInitialsText.Text = parts.Length == 0
            ? "TA"
            : $"{parts[0][0]}{(parts.Length > 1 ? parts[^1][0].ToString() : string.Empty)}".ToUpperInvariant();
        TechnicianIdentityHint.Text = technicianSession.IsLaboratory
            ? "Laboratório local. Esta identidade não é aceita pela internet."
            : $"Sessão autenticada até {technicianSession.ExpiresAt.ToLocalTime():HH:mm}.";
        // Only the Tick handler reacts to this timer, and it re-checks every hide condition before
        // collapsing the menu.
        _menuHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _menuHideTimer.Tick += (_, _) => HideFloatingMenuIfAllowed();
        UpdateFloatingMenuLabels();
        // The lifetime token is cancelled first so the poll loop exits. EndAsync therefore needs
        // CancellationToken.None to still reach the server. Its failures are ignored so that
        // disposal of the channel and tools still runs.
        Closed += async (_, _) =>
        {
            _menuHideTimer.Stop();
            _lifetime.Cancel();
            if (_activeCode is not null && _technicianToken is not null)
            {
                try { await _api.EndAsync(_activeCode, _technicianToken, CancellationToken.None); }
                catch { }
            }
            if (_channel is not null) await _channel.DisposeAsync();
            if (_tools is not null) await _tools.DisposeAsync();
        };
    }

    /// <summary>
    /// Drops build metadata after '+', so "x.y.z+meta" becomes "x.y.z". It falls back to the
    /// assembly version and then to a fixed text.
    /// </summary>
    private static string CurrentVersion() =>
        typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "em desenvolvimento";

    private void LanguagePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The guard keeps the SelectedItem assignment in the constructor from saving the
        // preference again before _languageLoaded is set.
        if (_languageLoaded && LanguagePicker.SelectedItem is OblanixLanguage language)
            LanguagePreferences.Save(language);
    }

    /// <summary>
    /// Requests both "view" and "control" scopes. The client's answer decides which ones are
    /// granted. Every failure, including an empty code or an expired login, ends in the catch
    /// block, which puts the idle texts back and re-enables the button.
    /// </summary>
    private async void RequestButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Throwing here, rather than returning, sends the empty-code case through the same
            // reset and message path as server errors.
            if (string.IsNullOrWhiteSpace(Code.Text))
                throw new InvalidOperationException("Informe o código exibido no QuickSupport do cliente.");
            RequestButton.IsEnabled = false;
            ConnectionBadgeText.Text = "Aguardando cliente";
            QueueStateText.Text = "Aguardando confirmação do cliente";
            SessionHeadlineText.Text = "Solicitação enviada";
            ClientNameText.Text = "Carregando cliente...";
            ConsentStateText.Text = "O cliente verá esta solicitação e poderá aprovar ou recusar.";
            FooterStateText.Text = "Consentimento explícito pendente";
            // This check runs after the waiting texts are shown, so an expired login relies on the
            // catch block to undo them.
            if (!_technicianSession.IsValidForNewSession)
                throw new InvalidOperationException("Sua autenticação expirou. Feche a console e entre novamente.");
            var response = await _api.RequestAccessAsync(
                Code.Text.Trim(),
                _technicianSession.DisplayName,
                new[] { "view", "control" },
                _technicianSession.AccessToken,
                _lifetime.Token);
            // Stored only after the server accepted the request; WaitForConsentAsync reads both
            // values.
            _technicianToken = response.TechnicianToken;
            _activeCode = Code.Text.Trim();
            ClientNameText.Text = response.DeviceLabel;
            SessionInfoText.Text = $"Código {_activeCode} - solicitação enviada para este cliente.";
            StatusText.Text = $"Solicitação enviada para {response.DeviceLabel}. Aguardando consentimento visível do usuário.";
            // Not awaited, so the click handler returns at once; WaitForConsentAsync catches its
            // own errors.
            _ = WaitForConsentAsync();
        }
        catch (Exception ex)
        {
            RequestButton.IsEnabled = true;
            ConnectionBadgeText.Text = "Pronto para atender";
            QueueStateText.Text = "Aguardando código";
            ClientNameText.Text = "Nenhum cliente selecionado";
            SessionInfoText.Text = "Verifique o código e tente novamente.";
            ConsentStateText.Text = "Nenhuma permissão foi concedida.";
            FooterStateText.Text = "Solicitação não enviada";
            SessionHeadlineText.Text = "Verifique os dados do atendimento";
            StatusText.Text = $"Não foi possível solicitar acesso: {ex.Message}";
        }
    }

    /// <summary>
    /// Polls the session every 2 s, with the delay coming before each poll, so the first check
    /// happens about 2 s after the request. Approval with view granted builds the tools, connects
    /// their features, then connects the channel and stops polling. "denied" or "ended" resets the
    /// texts and stops. Any other state, including approval without view, keeps polling.
    /// </summary>
    private async Task WaitForConsentAsync()
    {
        if (_activeCode is null || _technicianToken is null) return;
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
                var session = await _api.GetAsync(_activeCode, _technicianToken, _lifetime.Token);
                if (session.State == "approved" && session.ViewGranted)
                {
                    // Control starts active exactly when the client granted it; the technician can
                    // later switch to view-only.
                    _controlGranted = session.ControlGranted;
                    _controlAllowed = _controlGranted;
                    // Tools from an earlier approval are released before new ones take their
                    // place.
                    if (_tools is not null) await _tools.DisposeAsync();
                    _tools = new SessionTools(
                        new SessionFeatures(_technicianSession.DisplayName, session.DeviceLabel), Dispatcher);
                    _tools.Changed += UpdateSessionTools;
                    await _tools.Features.ConnectAsync(
                        _api.BaseAddress, _activeCode, "technician", _technicianToken, _lifetime.Token);
                    _channel = await RemoteChannel.ConnectAsync(
                        _api.BaseAddress, _activeCode, "technician", _technicianToken, _lifetime.Token);
                    // This local copy lets the Closed handler tell whether it belongs to the
                    // channel still in _channel. It ignores closes from a channel that was already
                    // replaced or cleared by EndButton_Click.
                    var connectedChannel = _channel;
                    _channel.FrameReceived += ShowFrame;
                    // Invoke runs the handler on the UI thread, where these fields and controls
                    // are read and written.
                    _channel.Closed += () => Dispatcher.Invoke(() =>
                    {
                        if (!ReferenceEquals(_channel, connectedChannel)) return;
                        _channel = null;
                        SetChannelClosedState();
                        _ = connectedChannel.DisposeAsync();
                    });
                    EndButton.Visibility = Visibility.Visible;
                    ConnectionBadgeText.Text = "Sessão ativa";
                    QueueStateText.Text = "Atendimento em andamento";
                    SessionHeadlineText.Text = "Captura remota autorizada";
                    ConsentStateText.Text = _controlAllowed
                        ? "Visualização e controle autorizados pelo cliente."
                        : "Somente visualização autorizada pelo cliente.";
                    ViewToolStateText.Text = "Ativa";
                    ControlToolStateText.Text = _controlAllowed
                        ? "Ativo por autorização do cliente"
                        : "Não autorizado para esta sessão";
                    ViewModeButton.IsEnabled = true;
                    ControlModeButton.IsEnabled = _controlGranted;
                    FloatingControlButton.IsEnabled = _controlGranted;
                    // Colours the mode buttons and refreshes the floating menu labels to match the
                    // flags that were just set.
                    UpdateControlMode();
                    FooterStateText.Text = "Sessão assistida ativa";
                    PreviewHintText.Text = "Conectando à captura remota...";
                    ViewerBadgeText.Text = "SESSÃO ATIVA";
                    StatusText.Text = _controlAllowed
                        ? "Sessão ativa. O usuário autorizou visualização e controle."
                        : "Sessão ativa somente para visualização.";
                    // From here the session lasts until the channel closes or the technician ends
                    // it; nothing polls the state any more.
                    break;
                }
                if (session.State is "denied" or "ended")
                {
                    ConnectionBadgeText.Text = session.State == "denied"
                        ? "Solicitação recusada" : "Solicitação encerrada";
                    QueueStateText.Text = "Nenhuma sessão ativa";
                    SessionHeadlineText.Text = "Atendimento não iniciado";
                    ConsentStateText.Text = "Nenhuma permissão foi concedida pelo cliente.";
                    ViewToolStateText.Text = "Indisponível sem consentimento";
                    ControlToolStateText.Text = "Indisponível sem consentimento";
                    FooterStateText.Text = "Acesso não autorizado";
                    PreviewHintText.Text = "Nenhuma captura foi autorizada";
                    ViewerBadgeText.Text = "SEM AUTORIZAÇÃO";
                    StatusText.Text = "A solicitação foi recusada ou encerrada pelo usuário.";
                    RequestButton.IsEnabled = true;
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Tools created for an approval whose connection then failed are released, so their
            // feature connection does not stay open.
            var failedTools = _tools;
            _tools = null;
            if (failedTools is not null) await failedTools.DisposeAsync();
            // Runs after _tools is cleared, so the chat and file buttons return to disabled.
            UpdateSessionTools();
            ConnectionBadgeText.Text = "Erro de sessão";
            FooterStateText.Text = "Sessão não iniciada";
            RequestButton.IsEnabled = true;
            StatusText.Text = $"Não foi possível iniciar a sessão: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs on the UI thread. A frame that arrives after _channel was cleared is dropped, so a late
    /// frame cannot repaint an ended session.
    /// </summary>
    private void ShowFrame(byte[] jpeg) => Dispatcher.Invoke(() =>
    {
        if (_channel is null) return;
        var image = new BitmapImage();
        using var stream = new MemoryStream(jpeg);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit; this is needed because the using disposes
        // the stream when the lambda ends.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // A frozen image cannot be changed any more, and ScreenImage keeps it as its source.
        image.Freeze();
        ScreenImage.Source = image;
        CapturePlaceholder.Visibility = Visibility.Collapsed;
        // The badge is rewritten on every frame, so it follows the current view or control mode.
        ViewerBadgeText.Text = _controlAllowed ? "AO VIVO - CONTROLE" : "AO VIVO - VISUALIZAÇÃO";
        FrameInfoText.Text = $"{image.PixelWidth} × {image.PixelHeight}";
    });

    private void FullScreenButton_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    /// <summary>
    /// Entering full screen saves the window settings and sets the chrome rows and columns to zero.
    /// Leaving it puts back the saved window settings, but the row, column and margin sizes are the
    /// fixed values written here, not values saved on entry.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (!_isFullScreen)
        {
            _restoreWindowState = WindowState;
            _restoreWindowStyle = WindowStyle;
            _restoreResizeMode = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            HeaderBar.Visibility = Visibility.Collapsed;
            FooterBar.Visibility = Visibility.Collapsed;
            HeaderRow.Height = new GridLength(0);
            FooterRow.Height = new GridLength(0);
            SessionSidebar.Visibility = Visibility.Collapsed;
            SessionDetailsPanel.Visibility = Visibility.Collapsed;
            SessionSidebarColumn.Width = new GridLength(0);
            SessionDetailsColumn.Width = new GridLength(0);
            WorkspaceGrid.Margin = new Thickness(0);
            CenterWorkspace.Margin = new Thickness(0);
            SessionToolbar.Visibility = Visibility.Collapsed;
            ViewerToolbar.Visibility = Visibility.Collapsed;
            ViewerFooter.Visibility = Visibility.Collapsed;
            CaptureFrame.CornerRadius = new CornerRadius(0);
            CaptureFrame.BorderThickness = new Thickness(0);
            _isFullScreen = true;
            FullScreenButtonText.Text = "Sair da tela cheia";
            FooterStateText.Text = "Tela cheia ativa - pressione Esc para sair";
            // Entering full screen always returns to fit mode with scrollbars off, whatever scale
            // was chosen before.
            _fitToWindow = true;
            ScreenImage.Stretch = Stretch.Uniform;
            RemoteScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            RemoteScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            UpdateFloatingMenuLabels();
            ShowFloatingMenu();
            // Queued at Loaded priority so it runs after the work already queued on the
            // dispatcher, not inside this call.
            Dispatcher.BeginInvoke(PositionFloatingMenuAtDefault, DispatcherPriority.Loaded);
            return;
        }

        // The window leaves Maximized first, then gets the saved style and resize mode, then the
        // saved state. A window that was maximized before entry therefore comes back maximized.
        WindowState = WindowState.Normal;
        WindowStyle = _restoreWindowStyle;
        ResizeMode = _restoreResizeMode;
        WindowState = _restoreWindowState;
        HeaderBar.Visibility = Visibility.Visible;
        FooterBar.Visibility = Visibility.Visible;
        HeaderRow.Height = new GridLength(80);
        FooterRow.Height = new GridLength(42);
        SessionSidebar.Visibility = Visibility.Visible;
        SessionDetailsPanel.Visibility = Visibility.Visible;
        SessionSidebarColumn.Width = new GridLength(212);
        SessionDetailsColumn.Width = new GridLength(300);
        WorkspaceGrid.Margin = new Thickness(20);
        CenterWorkspace.Margin = new Thickness(0, 0, 14, 0);
        SessionToolbar.Visibility = Visibility.Visible;
        ViewerToolbar.Visibility = Visibility.Visible;
        ViewerFooter.Visibility = Visibility.Visible;
        CaptureFrame.CornerRadius = new CornerRadius(16);
        CaptureFrame.BorderThickness = new Thickness(1);
        // Outside full screen the menu stays collapsed; ShowFloatingMenu also returns early there.
        FloatingMenu.Visibility = Visibility.Collapsed;
        _menuHideTimer.Stop();
        _isFullScreen = false;
        FullScreenButtonText.Text = "Tela cheia";
        FooterStateText.Text = _channel is null ? "Pronto para atendimento assistido" : "Sessão assistida ativa";
    }

    /// <summary>
    /// Each toggle's Tag is "active" or null to match its flag. The scale text names the action the
    /// button will take, so it reads "100%" while the image is fitted. The control tooltip depends
    /// on IsEnabled, so this must run after the control buttons are enabled or disabled.
    /// </summary>
    private void UpdateFloatingMenuLabels()
    {
        PinButton.ToolTip = _isMenuPinned ? "Desafixar barra" : "Fixar barra na tela";
        PinButton.Tag = _isMenuPinned ? "active" : null;
        AutoHideButton.ToolTip = _autoHideEnabled ? "Desativar auto-ocultação" : "Ocultar a barra automaticamente após inatividade";
        AutoHideButton.Tag = _autoHideEnabled ? "active" : null;
        ScaleButtonText.Text = _fitToWindow ? "100%" : "Ajustar";
        InlineScaleButtonText.Text = _fitToWindow ? "100%" : "Ajustar";
        ScaleButton.ToolTip = _fitToWindow ? "Exibir em tamanho real (100%)" : "Ajustar a imagem à tela";
        FloatingControlButton.ToolTip = !FloatingControlButton.IsEnabled
            ? "Controle remoto depende da autorização do cliente"
            : _controlAllowed ? "Alternar para somente visualização" : "Ativar controle remoto autorizado";
        FloatingControlButton.Tag = _controlAllowed ? "active" : null;
        FloatingControlIcon.Data = (Geometry)FindResource(_controlAllowed ? "MonitorIcon" : "CursorIcon");
        // Screen readers get the same text as the tooltip, so any change to a tooltip also changes
        // the accessible name.
        foreach (var button in new[] { PinButton, AutoHideButton, ScaleButton, FloatingControlButton })
            System.Windows.Automation.AutomationProperties.SetName(button, button.ToolTip as string);
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        _isMenuPinned = !_isMenuPinned;
        // Pinning turns auto-hide off; unpinning leaves auto-hide off, so the menu still stays
        // visible until auto-hide is turned on.
        if (_isMenuPinned) _autoHideEnabled = false;
        UpdateFloatingMenuLabels();
        ShowFloatingMenu();
    }

    private void AutoHideButton_Click(object sender, RoutedEventArgs e)
    {
        _autoHideEnabled = !_autoHideEnabled;
        // Turning auto-hide on unpins the menu; turning it off does not pin it again.
        if (_autoHideEnabled) _isMenuPinned = false;
        UpdateFloatingMenuLabels();
        ShowFloatingMenu();
    }

    private void ScaleButton_Click(object sender, RoutedEventArgs e)
    {
        // Stretch.None shows the frame at natural size, and the scrollbars are set to Auto so the
        // rest can be reached.
        _fitToWindow = !_fitToWindow;
        ScreenImage.Stretch = _fitToWindow ? Stretch.Uniform : Stretch.None;
        RemoteScroll.HorizontalScrollBarVisibility = _fitToWindow
            ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        RemoteScroll.VerticalScrollBarVisibility = _fitToWindow
            ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        UpdateFloatingMenuLabels();
        ShowFloatingMenu();
    }

    private void FullscreenSurface_MouseMove(object sender, Input.MouseEventArgs e) => ShowFloatingMenu();
    private void FloatingMenu_MouseEnter(object sender, Input.MouseEventArgs e) => _menuHideTimer.Stop();
    private void FloatingMenu_MouseLeave(object sender, Input.MouseEventArgs e) => ShowFloatingMenu();
    private void FloatingMenuCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => ClampFloatingMenuToViewport();

    /// <summary>
    /// Keeps the menu inside the canvas after a resize. A NaN Left means the menu is anchored by
    /// its right edge, so only Top is clamped. A missing Top is treated as 18. Example: canvas 1000
    /// wide, menu 300 wide, Left 900 is clamped to 700.
    /// </summary>
    private void ClampFloatingMenuToViewport()
    {
        if (!_isFullScreen || FloatingMenu.ActualWidth <= 0 || FloatingMenuCanvas.ActualWidth <= 0) return;
        var currentLeft = Canvas.GetLeft(FloatingMenu);
        if (!double.IsNaN(currentLeft))
            Canvas.SetLeft(FloatingMenu, Math.Clamp(currentLeft, 0, Math.Max(0, FloatingMenuCanvas.ActualWidth - FloatingMenu.ActualWidth)));
        var currentTop = Canvas.GetTop(FloatingMenu);
        Canvas.SetTop(FloatingMenu, Math.Clamp(double.IsNaN(currentTop) ? 18 : currentTop, 0, Math.Max(0, FloatingMenuCanvas.ActualHeight - FloatingMenu.ActualHeight)));
    }

    /// <summary>
    /// Each call restarts the hide countdown, so moving the mouse over the full-screen surface
    /// keeps the menu visible.
    /// </summary>
    private void ShowFloatingMenu()
    {
        if (!_isFullScreen) return;
        FloatingMenu.Visibility = Visibility.Visible;
        FloatingMenu.Opacity = .97;
        _menuHideTimer.Stop();
        if (_autoHideEnabled && !_isMenuPinned && !_isMenuDragging && !FloatingMenu.IsMouseOver)
            _menuHideTimer.Start();
    }

    /// <summary>
    /// The conditions are checked again at tick time because pinning, dragging or hovering may have
    /// changed during the 2.5 s.
    /// </summary>
    private void HideFloatingMenuIfAllowed()
    {
        _menuHideTimer.Stop();
        if (_isFullScreen && _autoHideEnabled && !_isMenuPinned && !_isMenuDragging && !FloatingMenu.IsMouseOver)
            FloatingMenu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The menu is anchored 18 from the right and top, so Left is cleared to let Right take effect.
    /// </summary>
    private void PositionFloatingMenuAtDefault()
    {
        Canvas.SetLeft(FloatingMenu, double.NaN);
        Canvas.SetRight(FloatingMenu, 18);
        Canvas.SetTop(FloatingMenu, 18);
    }

    /// <summary>
    /// A right-anchored menu is first converted to a Left position so that dragging can move it.
    /// For example, canvas 1920 wide and menu 400 wide give Left 1502. Mouse capture keeps move and
    /// release events coming when the pointer leaves the menu.
    /// </summary>
    private void FloatingMenu_MouseLeftButtonDown(object sender, Input.MouseButtonEventArgs e)
    {
        _isMenuDragging = true;
        _menuHideTimer.Stop();
        var point = e.GetPosition(FloatingMenuCanvas);
        var left = Canvas.GetLeft(FloatingMenu);
        if (double.IsNaN(left))
        {
            left = Math.Max(0, FloatingMenuCanvas.ActualWidth - FloatingMenu.ActualWidth - 18);
            Canvas.SetRight(FloatingMenu, double.NaN);
            Canvas.SetLeft(FloatingMenu, left);
        }
        _menuDragOffset = new Point(point.X - left, point.Y - Canvas.GetTop(FloatingMenu));
        Input.Mouse.Capture((IInputElement)sender);
        e.Handled = true;
    }

    private void FloatingMenu_MouseMove(object sender, Input.MouseEventArgs e)
    {
        if (!_isMenuDragging) return;
        var point = e.GetPosition(FloatingMenuCanvas);
        // Math.Max keeps the upper bound at zero or more when the menu is larger than the canvas;
        // otherwise Math.Clamp would throw.
        var maxX = Math.Max(0, FloatingMenuCanvas.ActualWidth - FloatingMenu.ActualWidth);
        var maxY = Math.Max(0, FloatingMenuCanvas.ActualHeight - FloatingMenu.ActualHeight);
        Canvas.SetLeft(FloatingMenu, Math.Clamp(point.X - _menuDragOffset.X, 0, maxX));
        Canvas.SetTop(FloatingMenu, Math.Clamp(point.Y - _menuDragOffset.Y, 0, maxY));
    }

    /// <summary>
    /// Releasing capture and calling ShowFloatingMenu restarts the auto-hide countdown that the
    /// drag stopped.
    /// </summary>
    private void FloatingMenu_MouseLeftButtonUp(object sender, Input.MouseButtonEventArgs e)
    {
        if (!_isMenuDragging) return;
        _isMenuDragging = false;
        Input.Mouse.Capture(null);
        ShowFloatingMenu();
        e.Handled = true;
    }

    /// <summary>
    /// Called when the channel closes and by EndButton_Click. It exits full screen, drops control
    /// and clears the view. It does not clear _activeCode or _technicianToken, so after a channel
    /// close alone, closing the window still calls EndAsync.
    /// </summary>
    private void SetChannelClosedState()
    {
        if (_tools is not null)
        {
            var closedTools = _tools;
            _tools = null;
            // Disposal is started but not awaited, because this method is synchronous.
            _ = closedTools.DisposeAsync();
        }
        UpdateSessionTools();
        if (_isFullScreen) ToggleFullScreen();
        _controlAllowed = false;
        _controlGranted = false;
        ScreenImage.Source = null;
        FrameInfoText.Text = "Sem transmissão";
        ViewModeButton.IsEnabled = false;
        ControlModeButton.IsEnabled = false;
        FloatingControlButton.IsEnabled = false;
        ViewToolStateText.Text = "Após aprovação";
        ControlToolStateText.Text = "Requer autorização";
        ViewModeButton.Background = Brushes.Transparent;
        ControlModeButton.Background = Brushes.Transparent;
        UpdateFloatingMenuLabels();
        StatusText.Text = "Canal da sessão encerrado.";
        ConnectionBadgeText.Text = "Sessão encerrada";
        QueueStateText.Text = "Nenhuma sessão ativa";
        FooterStateText.Text = "Canal remoto encerrado";
        CapturePlaceholder.Visibility = Visibility.Visible;
        PreviewHintText.Text = "A captura remota foi encerrada";
        ViewerBadgeText.Text = "SESSÃO ENCERRADA";
        EndButton.Visibility = Visibility.Collapsed;
        RequestButton.IsEnabled = true;
    }

    /// <summary>
    /// Subscribed to _tools.Changed and also called after _tools changes. Ready is true only when
    /// _tools is non-null, so the null-forgiving accesses are reached only with tools present.
    /// Files are enabled when either sending or receiving is allowed.
    /// </summary>
    private void UpdateSessionTools()
    {
        var ready = _tools?.Features.Ready == true;
        ChatButton.IsEnabled = FloatingChatButton.IsEnabled = ready && _tools!.Features.ChatAllowed;
        FilesButton.IsEnabled = FloatingFilesButton.IsEnabled = ready
            && (_tools!.Features.SendAllowed || _tools.Features.ReceiveAllowed);
        ChatToolStateText.Text = !ready ? "Após confirmação do canal"
            : _tools!.Features.ChatAllowed
                ? _tools.UnreadCount > 0 ? $"{_tools.UnreadCount} mensagens não lidas" : "Abrir conversa"
                : "Bloqueado pela política";
        FilesToolStateText.Text = !ready ? "Após confirmação do canal"
            : FilesButton.IsEnabled ? "Transferência auditada" : "Bloqueado pela política";
        // The tooltip shows the features' own state text, or a fixed hint when there are no tools.
        ChatButton.ToolTip = _tools?.Features.State ?? "Disponível após consentimento e confirmação do canal seguro";
    }

    private void ChatButton_Click(object sender, RoutedEventArgs e) => _tools?.OpenChat();
    private void FilesButton_Click(object sender, RoutedEventArgs e) => _tools?.OpenFiles();

    /// <summary>
    /// The active mode button gets a light blue background. The control text tells apart "granted
    /// but switched off" from "never granted".
    /// </summary>
    private void UpdateControlMode()
    {
        ViewModeButton.Background = _controlAllowed ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(234, 243, 255));
        ControlModeButton.Background = _controlAllowed ? new SolidColorBrush(Color.FromRgb(234, 243, 255)) : Brushes.Transparent;
        ViewToolStateText.Text = _controlAllowed ? "Visualização ativa" : "Ativa, sem comandos";
        ControlToolStateText.Text = _controlAllowed ? "Ativo por consentimento" : _controlGranted ? "Autorizado; desativado" : "Não autorizado pelo cliente";
        ViewerBadgeText.Text = _controlAllowed ? "AO VIVO - CONTROLE" : "AO VIVO - VISUALIZAÇÃO";
        UpdateFloatingMenuLabels();
    }

    /// <summary>
    /// Switching to view-only only stops this side from sending input; the client is not told, and
    /// the grant stays, so control can be turned on again.
    /// </summary>
    private void ViewModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_channel is null) return;
        _controlAllowed = false;
        UpdateControlMode();
        StatusText.Text = "Somente visualização. Nenhum comando será enviado ao cliente.";
    }

    private void ControlModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Control can only be turned on while a channel exists and the client granted it.
        if (_channel is null || !_controlGranted) return;
        _controlAllowed = true;
        UpdateControlMode();
        StatusText.Text = "Controle remoto ativo com autorização do cliente.";
    }

    private void FloatingControlButton_Click(object sender, RoutedEventArgs e)
    {
        // The floating button reuses the sidebar handlers, so it is bound by the same channel and
        // grant checks.
        if (_controlAllowed) ViewModeButton_Click(sender, e);
        else ControlModeButton_Click(sender, e);
        ShowFloatingMenu();
    }

    private void Code_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the XAML is still loading, before CodePlaceholder has been
        // assigned.
        if (CodePlaceholder is not null)
            CodePlaceholder.Visibility = string.IsNullOrEmpty(Code.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// UseShellExecute opens the address in the system's default browser.
    /// </summary>
    private void OpenAdministration_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://remote-support.example/admin/") { UseShellExecute = true });

    private void OpenSupport_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://remote-support.example/suporte/") { UseShellExecute = true });

    /// <summary>
    /// Returns false when no frame is shown. Otherwise it hands the pointer position relative to
    /// the image, the rendered size, the image size in device-independent units and the fit mode to
    /// RemoteViewport.TryNormalize, which decides the result.
    /// </summary>
    private bool TryGetRemotePoint(Input.MouseEventArgs e, out Point normalized)
    {
        normalized = default;
        if (ScreenImage.Source is not BitmapSource image) return false;
        return RemoteViewport.TryNormalize(
            e.GetPosition(ScreenImage),
            ScreenImage.RenderSize,
            new Size(image.Width, image.Height),
            _fitToWindow,
            out normalized);
    }

    /// <summary>
    /// Input is dropped silently when there is no channel or control is off. Only socket,
    /// cancellation and invalid-operation failures are caught and shown; any other exception
    /// reaches the caller.
    /// </summary>
    private async Task SendInputAsync(object payload)
    {
        if (_channel is null || !_controlAllowed) return;
        try
        {
            await _channel.SendControlAsync(JsonSerializer.Serialize(
                payload, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.WebSockets.WebSocketException
            or OperationCanceledException)
        {
            // The status text is written through the dispatcher so the update runs on the UI
            // thread.
            Dispatcher.Invoke(() => StatusText.Text =
                "O comando não chegou ao cliente. Verifique se a sessão continua ativa.");
        }
    }

    /// <summary>
    /// Limits pointer moves to about 30 per second: with a frequency of 10,000,000 ticks per
    /// second, the minimum gap is 333,333 ticks, about 33 ms. A rejected move does not update the
    /// timestamp.
    /// </summary>
    private bool CanSendPointerNow()
    {
        var now = Stopwatch.GetTimestamp();
        var minimumInterval = Stopwatch.Frequency / 30;
        if (now - _lastPointerSendTimestamp < minimumInterval) return false;
        _lastPointerSendTimestamp = now;
        return true;
    }

    private void Viewer_MouseMove(object sender, Input.MouseEventArgs e)
    {
        // Control is checked before the throttle, so the timestamp does not advance while in
        // view-only mode.
        if (!_controlAllowed || !CanSendPointerNow()) return;
        if (!TryGetRemotePoint(e, out var p)) return;
        _ = SendInputAsync(new { type = "input", action = "mouseMove", x = p.X, y = p.Y });
    }

    /// <summary>
    /// A move to the press point is sent first, so the press lands there even if the throttle
    /// dropped the last move. The left button maps to 1, and any other button, middle included,
    /// maps to 2. Focusing the image lets later key events be forwarded.
    /// </summary>
    private async void Viewer_MouseDown(object sender, Input.MouseButtonEventArgs e)
    {
        if (!TryGetRemotePoint(e, out var p)) return;
        ScreenImage.Focus();
        await SendInputAsync(new { type = "input", action = "mouseMove", x = p.X, y = p.Y });
        await SendInputAsync(new
            { type = "input", action = "mouseDown", button = e.ChangedButton == Input.MouseButton.Left ? 1 : 2 });
    }

    /// <summary>
    /// No position check here: a release is still sent when the pointer is outside the image, which
    /// keeps the remote button from staying down.
    /// </summary>
    private async void Viewer_MouseUp(object sender, Input.MouseButtonEventArgs e) =>
        await SendInputAsync(new { type = "input", action = "mouseUp", button = e.ChangedButton == Input.MouseButton.Left ? 1 : 2 });

    /// <summary>
    /// The raw wheel delta is forwarded, for example 120 or -120 for one notch on a standard mouse.
    /// </summary>
    private async void Viewer_MouseWheel(object sender, Input.MouseWheelEventArgs e) =>
        await SendInputAsync(new { type = "input", action = "wheel", delta = e.Delta });

    /// <summary>
    /// Escape in full screen is handled locally and never sent. Other keys are sent as Windows
    /// virtual-key codes, but only while the image has keyboard focus.
    /// </summary>
    private void Viewer_KeyDown(object sender, Input.KeyEventArgs e)
    {
        if (_isFullScreen && e.Key == Input.Key.Escape)
        {
            ToggleFullScreen();
            _skipEscapeKeyUp = true;
            e.Handled = true;
            return;
        }
        if (ScreenImage.IsKeyboardFocusWithin)
            _ = SendInputAsync(new { type = "input", action = "keyDown", key = Input.KeyInterop.VirtualKeyFromKey(e.Key) });
    }

    private void Viewer_KeyUp(object sender, Input.KeyEventArgs e)
    {
        // Swallows the one Escape release left over from leaving full screen, then forwards keys
        // normally again.
        if (_skipEscapeKeyUp && e.Key == Input.Key.Escape)
        {
            _skipEscapeKeyUp = false;
            e.Handled = true;
            return;
        }
        if (ScreenImage.IsKeyboardFocusWithin)
            _ = SendInputAsync(new { type = "input", action = "keyUp", key = Input.KeyInterop.VirtualKeyFromKey(e.Key) });
    }

    /// <summary>
    /// The server is told first, without a cancellation token, and its errors are ignored. _channel
    /// is cleared before disposing, so the Closed handler's ReferenceEquals check fails and does
    /// not reset the view a second time. Clearing the code and token keeps window close from
    /// calling EndAsync again.
    /// </summary>
    private async void EndButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeCode is not null && _technicianToken is not null)
        {
            try { await _api.EndAsync(_activeCode, _technicianToken); }
            catch { }
        }
        var activeChannel = _channel;
        _channel = null;
        if (activeChannel is not null) await activeChannel.DisposeAsync();
        _technicianToken = null;
        _activeCode = null;
        SetChannelClosedState();
        StatusText.Text = "Sessão encerrada pelo técnico.";
    }
}
