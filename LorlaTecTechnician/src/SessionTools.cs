/*
 * Builds the technician's chat and file windows on demand over one SessionFeatures, and rebuilds
 * their lists from its snapshots. Changes raised by the features on any thread are queued onto the
 * dispatcher, where OnFeaturesChanged counts unread messages, refreshes whichever lists exist and
 * raises Changed. Closing a window nulls its fields, so Refresh skips it and the next Open call
 * builds a new one.
 */
using System.IO;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorlaTec.Contracts;
using Microsoft.Win32;

namespace LorlaTec.SessionUI;

/// <summary>
/// The technician's chat and file windows for one session, over its SessionFeatures. Everything here
/// runs on the console's dispatcher.
/// </summary>
public sealed class SessionTools : IAsyncDisposable
{
    private readonly Dispatcher _dispatcher;
    private Window? _chatWindow;
    private Window? _filesWindow;
    private ListBox? _chatList;
    private ListBox? _transferList;
    private ListBox? _offerList;
    /// <summary>
    /// How many messages were already examined, so each customer message is counted toward
    /// UnreadCount at most once.
    /// </summary>
    private int _seenMessages;

    public SessionTools(SessionFeatures features, Dispatcher dispatcher)
    {
        Features = features;
        _dispatcher = dispatcher;
        // Changed may fire on the receive loop or a send task. InvokeAsync queues the handler onto
        // the dispatcher without waiting.
        features.Changed += () => _dispatcher.InvokeAsync(OnFeaturesChanged);
    }

    public SessionFeatures Features { get; }

    /// <summary>
    /// The customer's messages that arrived while the chat window was closed.
    /// </summary>
    public int UnreadCount { get; private set; }

    /// <summary>
    /// Raised on the dispatcher whenever the features or the unread count change.
    /// </summary>
    public event Action? Changed;

    public void OpenChat()
    {
        if (_chatWindow is null)
        {
            _chatList = new ListBox();
            var input = new TextBox { Margin = new Thickness(0, 0, 8, 0) };
            var send = new Button { Content = "Enviar", Padding = new Thickness(14, 4, 14, 4), IsDefault = true };
            send.Click += async (_, _) =>
            {
                var text = input.Text.Trim();
                if (text.Length == 0) return;
                input.Clear();
                await TryAsync(_chatWindow, () => Features.SendChatAsync(text));
            };
            _chatWindow = CreateWindow("Conversa com o cliente", _chatList, input, send);
            // Nulling the fields stops Refresh from filling a closed list, and makes the next
            // OpenChat create a fresh window.
            _chatWindow.Closed += (_, _) => (_chatWindow, _chatList) = (null, null);
        }
        // Opening the chat counts everything as read.
        UnreadCount = 0;
        Show(_chatWindow);
    }

    public void OpenFiles()
    {
        if (_filesWindow is null)
        {
            _transferList = new ListBox();
            var offers = _offerList = new ListBox { DisplayMemberPath = nameof(FileOffer.Name), Height = 80, Margin = new Thickness(0, 0, 8, 0) };
            // The policy has arrived before the console enables its Arquivos button, and doesn't change.
            var receive = new Button
            {
                Content = "Receber…", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0), IsEnabled = Features.ReceiveAllowed
            };
            receive.Click += async (_, _) =>
            {
                // With nothing selected, the click does nothing.
                if (offers.SelectedItem is not FileOffer offer) return;
                SaveFileDialog dialog = new() { Title = "Receber arquivo do cliente", FileName = offer.Name };
                if (dialog.ShowDialog(_filesWindow) == true)
                    await TryAsync(_filesWindow, () => Features.AcceptAsync(offer, dialog.FileName));
            };
            var send = new Button { Content = "Enviar arquivo…", Padding = new Thickness(14, 4, 14, 4), IsEnabled = Features.SendAllowed };
            send.Click += async (_, _) =>
            {
                OpenFileDialog dialog = new() { Title = "Enviar arquivo ao cliente" };
                if (dialog.ShowDialog(_filesWindow) == true)
                    await TryAsync(_filesWindow, () => Features.OfferFileAsync(dialog.FileName));
            };
            _filesWindow = CreateWindow("Arquivos da sessão", _transferList, _offerList, receive, send);
            _filesWindow.Closed += (_, _) => (_filesWindow, _transferList, _offerList) = (null, null, null);
        }
        Show(_filesWindow);
    }

    public async ValueTask DisposeAsync()
    {
        // Invoke closes the windows synchronously on the dispatcher, and their Closed handlers
        // clear the fields, before the features socket is disposed.
        _dispatcher.Invoke(() =>
        {
            _chatWindow?.Close();
            _filesWindow?.Close();
        });
        await Features.DisposeAsync();
    }

    private void OnFeaturesChanged()
    {
        var messages = Features.Messages;
        // Only while the chat is closed: if 3 messages were seen and there are now 5, one sent by
        // the technician and one by the customer, UnreadCount grows by 1.
        if (_chatWindow is null) UnreadCount += messages.Skip(_seenMessages).Count(message => !message.Own);
        // Advanced even while the window is open, so messages shown there are never counted later.
        _seenMessages = messages.Count;
        Refresh();
        Changed?.Invoke();
    }

    private void Show(Window window)
    {
        Refresh();
        window.Show();
        window.Activate();
        Changed?.Invoke();
    }

    private void Refresh()
    {
        if (_chatList is not null)
        {
            // A new list is assigned on each refresh, so the whole chat is rebuilt and then
            // scrolled to the last line.
            _chatList.ItemsSource = Features.Messages.Select(message => $"{message.Sender} ({message.At.ToLocalTime():HH:mm}): {message.Text}").ToList();
            if (_chatList.Items.Count > 0) _chatList.ScrollIntoView(_chatList.Items[^1]);
        }
        if (_transferList is not null)
            _transferList.ItemsSource = Features.Transfers.Select(transfer =>
                $"{transfer.Name} - {(transfer.Size > 0 ? transfer.Bytes * 100 / transfer.Size : 100)}% - {transfer.State}").ToList();
        if (_offerList is not null) _offerList.ItemsSource = Features.Offers;
    }

    /// <summary>
    /// A plain window: the list fills it, and the controls line up below it, the first one widest.
    /// </summary>
    private static Window CreateWindow(string title, ListBox list, params FrameworkElement[] controls)
    {
        DockPanel bar = new() { Margin = new Thickness(0, 8, 0, 0) };
        // The extra controls are docked right in reverse, so they read left to right in the given
        // order, and the first control, added last, fills the rest of the bar.
        foreach (var control in controls.Skip(1).Reverse())
        {
            DockPanel.SetDock(control, Dock.Right);
            bar.Children.Add(control);
        }
        bar.Children.Add(controls[0]);
        DockPanel layout = new() { Margin = new Thickness(12) };
        DockPanel.SetDock(bar, Dock.Bottom);
        layout.Children.Add(bar);
        // Added after the bar docked at the bottom, the list takes all the remaining space.
        layout.Children.Add(list);
        return new Window { Title = title, Width = 460, Height = 480, Content = layout };
    }

    /// <summary>
    /// Only these exception types become a warning box; any other exception is not caught here.
    /// </summary>
    private static async Task TryAsync(Window? owner, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or WebSocketException)
        {
            MessageBox.Show(owner!, $"Não foi possível concluir: {ex.Message}", "Console do técnico", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
