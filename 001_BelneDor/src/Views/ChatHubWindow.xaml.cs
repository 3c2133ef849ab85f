/*
 * Hosts the chat hub window as a WPF code-behind over a ChatHubViewModel: it polls the selected
 * conversation, keeps the active message list pinned to its newest message, and reports the latest
 * message as read only when it is actually on screen. Window events (visibility, activation,
 * state, composer focus) all feed UpdatePaneState so the view model knows whether the pane is
 * readable. File pickers send media and documents, and the MCI API in winmm.dll records voice
 * notes to a temporary WAV. The voice fields stay set from VoiceRecordClick until StopVoice clears
 * them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BelneDor.Services.Portal;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class ChatHubWindow : Window
{
    /// <summary>
    /// The message ListBox currently loaded; scroll-following and read acknowledgement only act on
    /// this list.
    /// </summary>
    ListBox? _activeMessageList;
    /// <summary>
    /// Lists with a scroll-to-end already queued, so repeated requests before the dispatcher runs
    /// collapse into one.
    /// </summary>
    readonly HashSet<ListBox> _pendingScroll = new();
    readonly DispatcherTimer _pollTimer;
    readonly DispatcherTimer _voiceTimer;
    readonly System.Diagnostics.Stopwatch _voiceStopwatch = new();
    const string VoiceAlias = "psplay_chat_voice";
    /// <summary>
    /// Non-null exactly while a recording is in progress; the record button uses this to choose
    /// between start and stop-and-send.
    /// </summary>
    string? _voicePath;
    ChatConversationTabViewModel? _voiceTab;
    Button? _voiceButton;
    Button? _voiceCancelButton;
    /// <summary>
    /// Set only while StopVoiceAsync runs, so a timer tick and a click cannot both send the same
    /// recording.
    /// </summary>
    bool _stoppingVoice;
    /// <summary>
    /// Stays false until CloseForShutdown, so ordinary close requests hide the window instead of
    /// closing it.
    /// </summary>
    bool _allowClose;
    /// <summary>
    /// Starts at the default value, so the first qualifying poll tick always refreshes presence.
    /// </summary>
    DateTimeOffset _lastRosterRefresh;
    static readonly TimeSpan MaximumVoiceDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Win32 MCI string interface; every command in this window goes through Mci, which only checks
    /// whether the return code is zero.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern uint mciSendString(
        string command,
        StringBuilder? returnValue,
        int returnLength,
        nint callback);

    /// <summary>
    /// The pane counts as readable only when the window is shown, focused and not minimized; all
    /// three must hold.
    /// </summary>
    bool IsReadablePane => IsVisible && IsActive && WindowState != WindowState.Minimized;

    void UpdatePaneState()
    {
        if (DataContext is ChatHubViewModel viewModel)
        {
            // The second argument is true only when keyboard focus is in a TextBox whose data
            // context is the selected tab, i.e. the user is typing in the visible conversation.
            viewModel.UpdateVisiblePane(
                IsReadablePane,
                Keyboard.FocusedElement is TextBox { DataContext: ChatConversationTabViewModel tab } &&
                ReferenceEquals(tab, viewModel.SelectedTab));
        }
    }

    void ComposerFocusChanged(object sender, KeyboardFocusChangedEventArgs e) => UpdatePaneState();

    internal ChatHubWindow(ChatHubViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // Runs every 5 seconds but does nothing unless the window is active and not minimized, so
        // a hidden or background hub makes no requests.
        _pollTimer.Tick += async (_, _) =>
        {
            if (IsActive && WindowState != WindowState.Minimized)
            {
                // Presence refresh is throttled to once per 30 seconds and skipped while the view
                // model is busy; the message refresh below still runs every tick.
                if (!viewModel.IsBusy && DateTimeOffset.UtcNow - _lastRosterRefresh >= TimeSpan.FromSeconds(30))
                {
                    // The timestamp is recorded before awaiting, so a slow refresh does not cause
                    // the next tick to start another one.
                    _lastRosterRefresh = DateTimeOffset.UtcNow;
                    await viewModel.RefreshPresenceAsync();
                }
                await viewModel.RefreshSelectedAsync();
                await AcknowledgeVisibleLatestAsync();
            }
        };
        _voiceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _voiceTimer.Tick += async (_, _) =>
        {
            // Enforces the ten-minute cap by stopping and sending automatically; otherwise the
            // tooltip shows elapsed time, e.g. 83 seconds shows as 01:23.
            if (_voiceStopwatch.Elapsed >= MaximumVoiceDuration)
            {
                await StopVoiceAsync(send: true).ConfigureAwait(true);
            }
            else if (_voiceButton is not null)
            {
                _voiceButton.ToolTip = $"{_voiceStopwatch.Elapsed:mm\\:ss} · click to send";
            }
        };
        // Polling follows visibility: hiding the window (including the hide done by OnClosing)
        // stops the timer, and showing it again restarts it.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _pollTimer.Start();
            }
            else
            {
                _pollTimer.Stop();
            }
            UpdatePaneState();
        };
        Activated += (_, _) =>
        {
            UpdatePaneState();
            _ = AcknowledgeVisibleLatestAsync();
        };
        Deactivated += (_, _) => UpdatePaneState();
        StateChanged += (_, _) => UpdatePaneState();
    }

    /// <summary>
    /// The only path that really closes the window; stopping the timer first keeps a tick from
    /// touching a closed window.
    /// </summary>
    internal void CloseForShutdown()
    {
        _allowClose = true;
        _pollTimer.Stop();
        Close();
    }

    /// <summary>
    /// An in-progress recording is discarded before either hiding or closing, so no MCI device
    /// stays open behind a hidden window.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_voicePath is not null)
        {
            StopVoice(send: false);
        }
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    void MessageListLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBox list)
        {
            return;
        }
        _activeMessageList = list;
        QueueScrollToEnd(list);
    }

    void MessageListUnloaded(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(_activeMessageList, sender))
        {
            _activeMessageList = null;
        }
    }

    void MessageScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ListBox list || !ReferenceEquals(list, _activeMessageList))
        {
            return;
        }
        // ScrollChanged bubbles, so events from scroll viewers nested inside items are ignored;
        // only the first ScrollViewer found under the list counts.
        if (e.OriginalSource is not ScrollViewer source ||
            !ReferenceEquals(source, Descendants(list).OfType<ScrollViewer>().FirstOrDefault()))
        {
            return;
        }
        // Reconstructs the state before this change. Example: extent grows from 1000 to 1200 with
        // viewport 400 and old offset 600; 600 + 400 >= 999, so the list was at the bottom and
        // follows the new content.
        var previousExtent = e.ExtentHeight - e.ExtentHeightChange;
        var previousViewport = e.ViewportHeight - e.ViewportHeightChange;
        var previousOffset = e.VerticalOffset - e.VerticalChange;
        // Follow the live edge only if it was already visible before new content arrived.
        if (e.ExtentHeightChange > 0 && previousOffset + previousViewport >= previousExtent - 1)
        {
            QueueScrollToEnd(list);
        }
        _ = AcknowledgeVisibleLatestAsync();
    }

    /// <summary>
    /// Deferred to Loaded priority so the new items are laid out before ScrollIntoView runs.
    /// </summary>
    void QueueScrollToEnd(ListBox list)
    {
        if (!_pendingScroll.Add(list))
        {
            return;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _pendingScroll.Remove(list);
            // Rechecked at run time because the list may have been unloaded or rebound to another
            // tab since it was queued.
            if (ReferenceEquals(list, _activeMessageList) &&
                list.Items.Count > 0 &&
                list.DataContext is ChatConversationTabViewModel)
            {
                list.ScrollIntoView(list.Items[^1]);
                list.UpdateLayout();
                _ = AcknowledgeVisibleLatestAsync();
            }
        });
    }

    /// <summary>
    /// Acknowledges the newest message only when the pane is readable, this list shows the selected
    /// tab, the scroll is at the bottom and the last item's container intersects the list's visible
    /// height.
    /// </summary>
    async Task AcknowledgeVisibleLatestAsync()
    {
        if (!IsReadablePane || DataContext is not ChatHubViewModel viewModel || _activeMessageList is not { IsVisible: true } list ||
            list.DataContext is not ChatConversationTabViewModel tab ||
            !ReferenceEquals(tab, viewModel.SelectedTab) || tab.Messages.Count == 0)
        {
            return;
        }
        UpdatePaneState();
        var scroll = Descendants(list).OfType<ScrollViewer>().FirstOrDefault();
        // A one-pixel tolerance absorbs rounding; a zero viewport means the list has not been laid
        // out yet and counts as not at the latest message.
        var atLatest = scroll is not null && scroll.ViewportHeight > 0 &&
            scroll.VerticalOffset + scroll.ViewportHeight >= scroll.ExtentHeight - 1;
        var latest = tab.Messages[^1];
        if (!atLatest || list.ItemContainerGenerator.ContainerFromItem(latest) is not FrameworkElement container ||
            !container.IsVisible)
        {
            return;
        }
        // Maps the item's bounds into list coordinates; an item realized but scrolled fully above
        // or below the list is not acknowledged.
        var containerBounds = container.TransformToAncestor(list).TransformBounds(new Rect(container.RenderSize));
        if (containerBounds.Bottom < 0 || containerBounds.Top > list.ActualHeight)
        {
            return;
        }
        await viewModel.AcknowledgeVisibleLatestAsync(tab.Id, latest.Id, IsReadablePane, atLatest);
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree, so the list's own template ScrollViewer is
    /// met before any nested inside an item template.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    void ManageGroupClick(object sender, RoutedEventArgs e)
    {
        // Acts only for a group tab the user can manage while chat is usable; a launch failure is
        // reported through the view model instead of propagating.
        if (sender is not Button { DataContext: ChatConversationTabViewModel { CanManage: true } group } ||
            DataContext is not ChatHubViewModel hub || !hub.CanUseChat)
        {
            return;
        }
        try
        {
            new SystemExternalPortalLauncher().Open(LauncherChatManagementPolicy.Resolve(group.Id));
        }
        catch
        {
            hub.SetManagementUnavailable();
        }
    }

    void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        // Double-click toggles maximize; a single press starts a window drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        else
        {
            DragMove();
        }
    }

    void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Like OnClosing, a recording in progress is thrown away, not sent.
    /// </summary>
    void CloseClick(object sender, RoutedEventArgs e)
    {
        if (_voicePath is not null)
        {
            StopVoice(send: false);
        }
        Hide();
    }

    void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is ChatHubViewModel viewModel && viewModel.SearchCommand.CanExecute(null))
        {
            e.Handled = true;
            viewModel.SearchCommand.Execute(null);
        }
    }

    void MessageInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, Shift+Enter falls through so the TextBox inserts a line break.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
            sender is TextBox { DataContext: ChatConversationTabViewModel tab } &&
            tab.SendCommand.CanExecute(null))
        {
            e.Handled = true;
            tab.SendCommand.Execute(null);
        }
    }

    void EmojiClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string emoji } && DataContext is ChatHubViewModel viewModel)
        {
            viewModel.InsertEmoji(emoji);
        }
    }

    async void StickerClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag } || DataContext is not ChatHubViewModel viewModel)
        {
            return;
        }
        // Splits on the first colon only: "a:b:c" gives "a" and "b:c", while a tag with no colon
        // or an empty side is ignored.
        var parts = tag.Split(':', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2)
        {
            await viewModel.SendStickerAsync(parts[0], parts[1]).ConfigureAwait(true);
        }
    }

    async void MediaClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatHubViewModel viewModel || viewModel.SelectedTab is null)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Photos and videos|*.jpg;*.jpeg;*.png;*.webp;*.mp4;*.webm",
            Title = viewModel.L.IsPersian ? "ارسال عکس تا ۱۲ مگابایت یا ویدئو تا ۱۰۰ مگابایت" : "Send photo up to 12 MB or video up to 100 MB"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // Only the four image extensions become "image"; any other picked file, such as .mp4 or
        // .webm, is sent as "video".
        var kind = extension is ".jpg" or ".jpeg" or ".png" or ".webp" ? "image" : "video";
        await viewModel.SendMediaFileAsync(dialog.FileName, kind).ConfigureAwait(true);
    }

    void MediaPlaybackClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Parent: Grid grid } button ||
            grid.Children.OfType<MediaElement>().FirstOrDefault() is not { } player)
        {
            return;
        }
        // Tag is a three-state flag: null before first play, true while playing, false when
        // paused, ended or failed.
        if (button.Tag is bool playing && playing)
        {
            player.Pause();
            button.Content = "▶";
            button.Tag = false;
            return;
        }
        // Handlers are attached only on the first play, so repeated clicks do not stack duplicate
        // handlers.
        if (button.Tag is null)
        {
            player.MediaEnded += (_, _) =>
            {
                player.Position = TimeSpan.Zero;
                button.Content = "▶";
                button.Tag = false;
            };
            player.MediaFailed += (_, _) =>
            {
                button.Content = "!";
                button.Tag = false;
            };
        }
        player.Play();
        button.Content = "Ⅱ";
        button.Tag = true;
    }

    async void DocumentClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatHubViewModel viewModel || !viewModel.CanSendDocuments || viewModel.SelectedTab is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Documents|*.txt;*.csv;*.pdf",
            Title = viewModel.L["ChatDocumentSend"]
        };
        if (dialog.ShowDialog(this) == true)
        {
            await viewModel.SendMediaFileAsync(dialog.FileName, "document").ConfigureAwait(true);
        }
    }

    void PendingQueueClick(object sender, RoutedEventArgs e)
    {
        // Toggles the first Popup that is a sibling of the button in the same StackPanel.
        if (sender is Button { Parent: StackPanel panel } &&
            panel.Children.OfType<Popup>().FirstOrDefault() is { } popup)
        {
            popup.IsOpen = !popup.IsOpen;
        }
    }

    async void SaveDocumentClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatHubViewModel viewModel ||
            sender is not Button { DataContext: ChatMessageItemViewModel message } ||
            message.DocumentAttachment is not { } attachment)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = attachment.DownloadName,
            DefaultExt = Path.GetExtension(attachment.DownloadName),
            Filter = "Document|*" + Path.GetExtension(attachment.DownloadName),
            AddExtension = true,
            OverwritePrompt = true,
            Title = viewModel.L["ChatDocumentSave"]
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Any exception from saving is reported through the view model instead of escaping
            // this async void handler.
            await viewModel.SaveDocumentAsync(attachment, dialog.FileName ?? string.Empty, true).ConfigureAwait(true);
        }
        catch
        {
            viewModel.ReportDocumentFailure();
        }
    }

    /// <summary>
    /// The same button starts a recording or, when one is running, stops it and sends it.
    /// </summary>
    async void VoiceRecordClick(object sender, RoutedEventArgs e)
    {
        if (_voicePath is not null)
        {
            await StopVoiceAsync(send: true).ConfigureAwait(true);
            return;
        }
        if (DataContext is not ChatHubViewModel viewModel || viewModel.SelectedTab is null)
        {
            return;
        }
        // The tab is captured now so the note goes to the conversation it was recorded in even if
        // the selection changes.
        _voiceTab = viewModel.SelectedTab;
        _voiceButton = sender as Button;
        _voiceCancelButton = (_voiceButton?.Parent as Panel)?.Children.OfType<Button>()
            .FirstOrDefault(button => button.Name == "VoiceCancelButton");
        var directory = Path.Combine(Path.GetTempPath(), "PSPlay", "VoiceNotes");
        Directory.CreateDirectory(directory);
        _voicePath = Path.Combine(directory, $"voice-{Guid.NewGuid():N}.wav");
        // Closes any device left under the alias before opening a new one; its result is
        // deliberately not checked.
        Mci("close psplay_chat_voice");
        // Any failing step aborts and discards. The format is 16-bit mono at 16000 Hz: 16000
        // samples × 2 bytes = 32000 bytes per second, with 2-byte frames.
        if (Mci("open new type waveaudio alias psplay_chat_voice") != 0 ||
            Mci("set psplay_chat_voice time format milliseconds") != 0 ||
            Mci("set psplay_chat_voice bitspersample 16 channels 1 samplespersec 16000 bytespersec 32000 alignment 2") != 0 ||
            Mci("record psplay_chat_voice") != 0)
        {
            StopVoice(send: false);
            return;
        }
        // Restarting the stopwatch gives the duration and the cap check a fresh zero for each
        // recording.
        _voiceStopwatch.Restart();
        _voiceTimer.Start();
        if (_voiceButton is not null)
        {
            _voiceButton.Content = "➤";
            _voiceButton.ToolTip = "00:00 · click to send";
        }
        if (_voiceCancelButton is not null)
        {
            _voiceCancelButton.Visibility = Visibility.Visible;
        }
    }

    void VoiceCancelClick(object sender, RoutedEventArgs e) => StopVoice(send: false);

    /// <summary>
    /// Captures path, tab and duration before StopVoice clears the fields, then sends and always
    /// deletes the temp file.
    /// </summary>
    async Task StopVoiceAsync(bool send)
    {
        if (_stoppingVoice)
        {
            return;
        }
        _stoppingVoice = true;
        var path = _voicePath;
        var tab = _voiceTab;
        // Duration is clamped to between 250 ms and the ten-minute cap: a 100 ms click-through
        // reports 250, and a late stop at 600400 ms reports 600000.
        var duration = (int)Math.Clamp(
            _voiceStopwatch.ElapsedMilliseconds,
            250L,
            (long)MaximumVoiceDuration.TotalMilliseconds);
        try
        {
            StopVoice(send);
            if (send && path is not null && File.Exists(path))
            {
                var length = new FileInfo(path).Length;
                // Files of 44 bytes or less, or above 20971520 bytes (20 MiB), are silently not
                // sent.
                if (length > 44 && length <= 20971520 && DataContext is ChatHubViewModel viewModel)
                {
                    await viewModel.SendMediaFileAsync(path, "voice", duration, tab).ConfigureAwait(true);
                }
            }
        }
        finally
        {
            if (path is not null)
            {
                try { File.Delete(path); } catch { /* temp cleanup */ }
            }
            _stoppingVoice = false;
        }
    }

    /// <summary>
    /// Synchronous teardown shared by cancel, close and StopVoiceAsync; it resets the buttons and
    /// clears every voice field so the next click starts a new recording.
    /// </summary>
    void StopVoice(bool send)
    {
        var path = _voicePath;
        _voiceTimer.Stop();
        _voiceStopwatch.Stop();
        Mci("stop psplay_chat_voice");
        if (send && path is not null)
        {
            // The WAV is written only when sending; on cancel the device closes without saving and
            // any existing file is deleted below.
            Mci($"save {VoiceAlias} \"{path}\"");
        }
        Mci("close psplay_chat_voice");
        _voicePath = null;
        _voiceTab = null;
        if (_voiceButton is not null)
        {
            _voiceButton.Content = "🎙";
            _voiceButton.ToolTip = "Record voice note";
        }
        if (_voiceCancelButton is not null)
        {
            _voiceCancelButton.Visibility = Visibility.Collapsed;
        }
        _voiceButton = null;
        _voiceCancelButton = null;
        if (!send && path is not null)
        {
            try { File.Delete(path); } catch { /* WAV is intentionally disposable */ }
        }
    }

    /// <summary>
    /// Discards any text the command returns; callers only compare the numeric result with zero.
    /// </summary>
    static uint Mci(string command)
    {
        var result = new StringBuilder(128);
        return mciSendString(command, result, result.Capacity, IntPtr.Zero);
    }
}
