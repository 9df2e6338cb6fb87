/*
 * Handles the Connect page's user actions: checking a typed remote ID and asking the service for a
 * screen-sharing or file-transfer session, tapping recent or trusted IDs, editing the trusted
 * list, showing the connection state, and sharing this device's own screen. A connection request
 * pushes WaitForAcceptance and waits for it to disappear. Only if the request was accepted does it
 * record the ID and push Mirror or FileTransferPage. Screen sharing first waits for capture
 * consent through ConsentNotifier, then starts two loops on one cancellation token: one runs
 * SharingScreenAsync, the other fetches the viewer's events and replays them through TapService
 * and KeysHandler. The tap fields are shared with the trusted-list buttons, which act on the last
 * tapped entry.
 */
using System.Globalization;
using BrivoZo.Platforms.Android;
using static BrivoZo.BrivoZoWebServiceClient;

namespace BrivoZo;

/// <summary>
/// The Connect page's list, button and sharing handlers.
/// </summary>
public partial class ConnectPage
{
    /// <summary>
    /// One window serves two purposes: it is the longest gap between two taps on the same entry
    /// that still counts as a double tap, and how long a single tap waits before its animation
    /// starts.
    /// </summary>
    private const int MILI_SECONDS_FOR_DOUBLE_TAP = 500;
    /// <summary>
    /// These codes are compared with the first pipe-separated field of each replayed command, and
    /// commands with any other code are ignored.
    /// </summary>
    private const int EVENT_MOUSE_LEFT_UP = 1005;
    private const int EVENT_KEY_DOWN = 1010;
    private const int EVENT_KEY_UP = 1011;

    private bool HeartBeat_HasStarted = false;
    private bool SharingScreenAsync_HasStarted = false;
    /// <summary>
    /// This flag is public and static so it can be read outside this page, and it is set when the
    /// two sharing loops start.
    /// </summary>
    public static bool SharingScreenLoop_HasStarted = false;
    private readonly SemaphoreSlim semaphore_CheckingInternet = new(1, 1);

    // The memo the service sent with its last registered answer.
    private string LastServiceMemo = "";

    /// <summary>
    /// Labels must be changed on the main thread. On it the text is set at once, and from any other
    /// thread the change is queued and happens after this returns.
    /// </summary>
    public static void SetPageControlTextSafely(Label label, string text)
    {
        if (MainThread.IsMainThread)
            label.Text = text;
        else
            MainThread.BeginInvokeOnMainThread(() => label.Text = text);
    }

    /// <summary>
    /// Follows the same thread rule as SetPageControlTextSafely, for the text color.
    /// </summary>
    public static void SetPageControlColorSafely(Label label, Color color)
    {
        if (MainThread.IsMainThread)
            label.TextColor = color;
        else
            MainThread.BeginInvokeOnMainThread(() => label.TextColor = color);
    }

    /// <summary>
    /// ToList builds a new list on each call, so the view always gets a fresh ItemsSource.
    /// </summary>
    private void RefreshRecentIDsList()
    {
        ListRecentIDs.ItemsSource = BrivoZoSettings.GetRecentDisplayList().ToList();
    }

    /// <summary>
    /// OnTapped_RemoteID casts the List made here back to IList&lt;LorbeniaIdEntry&gt; to tell
    /// whether a tapped entry is trusted.
    /// </summary>
    private void RefreshTrustedIDsList()
    {
        ListTrustedIDs.ItemsSource = BrivoZoSettings.GetTrustedDisplayList().ToList();
    }

    // ---------------------------------------------------------------------------
    // Connect To / File Transfer
    // ---------------------------------------------------------------------------

    private async Task OnClick_ConnectionButtons(RequestType request_type)
    {
        if (AppShell.AppMustBeUpgraded)
        {
            await DisplayAlertAsync(AppShell.AppTitle, "This version of BrivoZo is too old. Please upgrade it to connect.", "OK");
            return;
        }

        // Null text counts as empty, and spaces are dropped so that an ID written in groups of
        // four, as SeparateIn4Digits writes it, is accepted.
        string remote_id = (TxtRemoteID.Text ?? "").Replace(" ", "");
        // The first failing check picks the message: empty, then not 16 ASCII digits, then a last
        // digit that differs from GetParityDigit of the first 15, then AppShell.HD_ID itself. An
        // empty string means every check passed; for example, "1234 5678" becomes "12345678",
        // which has 8 digits and gets the 16-digit message.
        string refusal = remote_id.Length == 0 ? "Please enter the BrivoZo ID of the remote device."
            : remote_id.Length != 16 || !remote_id.All(char.IsAsciiDigit) ? "A BrivoZo ID has 16 digits."
            : BrivoZo_Utils.GetParityDigit(remote_id.Substring(0, 15)) != remote_id[15] - '0' ? "This BrivoZo ID is not valid: please check its digits."
            : remote_id == AppShell.HD_ID ? "This is your own BrivoZo ID."
            : "";
        if (refusal.Length > 0)
        {
            await DisplayAlertAsync(AppShell.AppTitle, refusal, "OK");
            return;
        }

        // The request is sent before the waiting page is shown, and that page is built from the ID
        // and its saved name.
        await web_service_client.SendTheConnectionRequest(remote_id, request_type);

        // The result is set before the waiting page pops itself, so the next page is pushed only
        // once it has gone.
        var waiting = new WaitForAcceptance(remote_id, BrivoZoSettings.GetNameById(remote_id));
        var waiting_closed = new TaskCompletionSource();
        // TrySetResult keeps a second Disappearing event from throwing, since a
        // TaskCompletionSource can be completed only once.
        waiting.Disappearing += (s, e) => waiting_closed.TrySetResult();
        await Navigation.PushAsync(waiting);
        await waiting_closed.Task;
        // A refused request ends here, so its ID never reaches the recent list.
        if (!await waiting.ResultTask)
            return;

        await BrivoZoSettings.AddRecentIdAsync(remote_id);
        RefreshRecentIDsList();

        // ScreenSharing opens Mirror, and any other request type opens a FileTransferPage with a
        // new FileSystemService.
        if (request_type == RequestType.ScreenSharing)
            await Navigation.PushAsync(new Mirror(remote_id));
        else
            await Navigation.PushAsync(new FileTransferPage(remote_id, new FileSystemService()));
    }

    // ---------------------------------------------------------------------------
    // Recent / Trusted IDs
    // ---------------------------------------------------------------------------

    private async void OnTapped_RemoteID(object sender, TappedEventArgs e)
    {
        // Only taps whose binding context is a LorbeniaIdEntry are handled, and taps on anything
        // else are ignored.
        if ((sender as BindableObject)?.BindingContext is not LorbeniaIdEntry item)
            return;

        var now = DateTime.Now;
        // For example, taps on the same entry at 0 ms and 300 ms make the second one a double tap,
        // while taps at 0 ms and 600 ms, or on two different entries, do not.
        _isDoubleTap = item == _lastTappedItem && (now - _lastTapTime).TotalMilliseconds < MILI_SECONDS_FOR_DOUBLE_TAP;
        _lastTapTime = now;
        _lastTappedItem = item;
        // Any tap enables both trusted-list buttons, which then act on _lastTappedItem rather than
        // on the selection.
        BtnAddToTrusted.IsEnabled = BtnRemoveFromTrusted.IsEnabled = true;

        // A double tap writes the ID in groups of four and connects for screen sharing at once.
        if (_isDoubleTap)
        {
            TxtRemoteID.Text = BrivoZo_Utils.SeparateIn4Digits(item.Id);
            await OnClick_ConnectionButtons(RequestType.ScreenSharing);
            return;
        }

        // The flight starts once no second tap came, since it keeps the list disabled.
        await Task.Delay(MILI_SECONDS_FOR_DOUBLE_TAP);
        // Each tap keeps its own now, so a later tap that overwrote _lastTapTime makes this
        // earlier one give up; in the 0 ms and 300 ms example, the first tap stops here.
        if (_lastTapTime != now)
            return;

        var entries = ListTrustedIDs.ItemsSource as IList<LorbeniaIdEntry>;
        // The entry is looked for in the trusted list first and is otherwise taken to be in the
        // recent list; index is its position there, or -1 if it is absent.
        var list = entries != null && entries.Contains(item) ? ListTrustedIDs : ListRecentIDs;
        int index = list.ItemsSource.Cast<LorbeniaIdEntry>().ToList().IndexOf(item);
        animator.AnimateIdTransfer((int)MainScrollView.ScrollY, list, TxtRemoteID, index, this);
    }

    private void OnSelectionChanged_ListTrustedIDs(object sender, SelectionChangedEventArgs e)
    {
        // Both buttons stay enabled only while the trusted list has a selection.
        BtnAddToTrusted.IsEnabled = BtnRemoveFromTrusted.IsEnabled = e.CurrentSelection.Count > 0;
    }

    private async void OnClick_AddToTrusted(object sender, EventArgs e)
    {
        await BrivoZoSettings.AddTrustedIdAsync(_lastTappedItem.Id, _lastTappedItem.Name);
        RefreshTrustedIDsList();
    }

    private async void OnClick_RemoveFromTrusted(object sender, EventArgs e)
    {
        // Every trusted entry with that ID is removed before the settings are saved and the list
        // is rebuilt.
        BrivoZoSettings.Instance.TrustedIDs.RemoveAll(entry => entry.Id == _lastTappedItem.Id);
        await BrivoZoSettings.SaveAsync();
        RefreshTrustedIDsList();
    }

    // ---------------------------------------------------------------------------
    // Internet / Service lights
    // ---------------------------------------------------------------------------

    private void OnInternetTapped(object sender, TappedEventArgs e)
    {
        _ = CheckInternetConnection();
    }

    private async void OnServiceTapped(object sender, TappedEventArgs e)
    {
        // The checks run in order, so a lost connection hides both flags, and registered wins over
        // expired when both are true.
        string state = !IsConnectedToServer ? "Not connected"
            : BrivoZoIDIsRegistered ? "Connected, registered"
            : BrivoZoIDIsExpired ? "Connected, expired"
            : "Connected, not registered";
        // An empty LastFullError is shown as "none", while the memo is shown as it is, even when
        // empty.
        await DisplayAlertAsync(AppShell.AppTitle,
            "Service: " + state + Environment.NewLine
            + "Last error: " + (LastFullError.Length > 0 ? LastFullError : "none") + Environment.NewLine
            + "Memo: " + LastServiceMemo, "OK");
    }

    // ---------------------------------------------------------------------------
    // Sharing this device's screen
    // Asks the capture consent, then uploads the screen and replays the remote events until
    // Stop Sharing Screen cancels _screenshotCts.
    // ---------------------------------------------------------------------------

    private async Task<bool> StartSharingScreenLoop()
    {
        // Both handlers are attached before the consent activity starts, so no answer arrives
        // unheard. The finally block detaches them whether the wait returns, fails or throws.
        var consent = new TaskCompletionSource<bool>();
        Action granted = () => consent.TrySetResult(true);
        Action denied = () => consent.TrySetResult(false);
        ConsentNotifier.ConsentGranted += granted;
        ConsentNotifier.ConsentDenied += denied;
        try
        {
            var context = global::Android.App.Application.Context;
            // NewTask is needed because the activity is started from the application context
            // rather than from an activity.
            context.StartActivity(new global::Android.Content.Intent(context, typeof(ScreenCaptureConsentActivity))
                .AddFlags(global::Android.Content.ActivityFlags.NewTask));
            // A refusal returns false and starts no loop.
            if (!await consent.Task)
                return false;
        }
        finally
        {
            ConsentNotifier.ConsentGranted -= granted;
            ConsentNotifier.ConsentDenied -= denied;
        }

        // Cancelling the old source first stops any loops left from an earlier share, which watch
        // its token. Both new loops then share the new token, so one Cancel stops both.
        _screenshotCts.Cancel();
        _screenshotCts = new CancellationTokenSource();
        SharingScreenLoop_HasStarted = true;
        // Neither loop is awaited; each repeats at its own interval until the token is cancelled.
        _ = RepeatUntilCancelledAsync(MILI_SECONDS_TO_CAPTURE_SCREEN, SharingScreenAsync, _screenshotCts.Token);
        _ = RepeatUntilCancelledAsync(MILI_SECONDS_TO_READ_BACK_EVENTS, RunNextEventsAsync, _screenshotCts.Token);
        return true;
    }

    /// <summary>
    /// Runs action, then waits the given milliseconds, until the token is cancelled. A cancelled
    /// wait ends the loop, while any other exception is logged and the loop goes on at once without
    /// that round's delay.
    /// </summary>
    private static async Task RepeatUntilCancelledAsync(int milliseconds, Func<Task> action, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await action();
                await Task.Delay(milliseconds, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                AppShell.AddToSystemLogs("Sharing loop error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Replays the viewer's queued events: a left-button release taps (or works the navigation
    /// bar), keys go to KeysHandler.
    /// </summary>
    private async Task RunNextEventsAsync()
    {
        // The service's answer is turned into commands separated by EVENTS_SEPARATOR, and empty
        // commands are skipped.
        string commands = ConvertFromQueryStringLikeToPipedCommands(await web_service_client.ReadNextEvents());
        foreach (var command in commands.Split(EVENTS_SEPARATOR, StringSplitOptions.RemoveEmptyEntries))
        {
            // Key events need exactly two fields, the code and a key value. They pass the modifier
            // flags by ref, so KeysHandler keeps the Ctrl, Alt and Shift state across events and
            // batches; commands of any other shape are ignored.
            var parts = command.Split('|');
            // A code that is not a number throws here, which drops the rest of the batch;
            // RepeatUntilCancelledAsync logs the error.
            int the_event = Convert.ToInt32(parts[0]);
            // A release needs four fields: the code, the x and y percentages, and a fourth that is
            // never read. The percentages are parsed with the invariant culture, so a dot is the
            // decimal sign on any locale; for example, EVENT_MOUSE_LEFT_UP with 50 and 25 taps at
            // 50% across and 25% down.
            if (parts.Length == 4 && the_event == EVENT_MOUSE_LEFT_UP)
                await TapOnThisDevice(Convert.ToSingle(parts[1], CultureInfo.InvariantCulture), Convert.ToSingle(parts[2], CultureInfo.InvariantCulture));
            else if (parts.Length == 2 && the_event == EVENT_KEY_DOWN)
                KeysHandler.HandleKeyDown(Convert.ToInt32(parts[1]), ref KeyIsDown_Ctrl, ref KeyIsDown_Alt, ref KeyIsDown_Shift);
            else if (parts.Length == 2 && the_event == EVENT_KEY_UP)
                KeysHandler.HandleKeyUp(Convert.ToInt32(parts[1]), ref KeyIsDown_Ctrl, ref KeyIsDown_Alt, ref KeyIsDown_Shift);
        }
    }

    /// <summary>
    /// The coordinates are screen percentages. On the navigation bar, the thresholds 100/3 and
    /// 200/3 split x, so x = 50 gives Home; anywhere else, ScreenHelper turns the percentages into
    /// a point to tap.
    /// </summary>
    private async Task TapOnThisDevice(float xPercent, float yPercent)
    {
        var service = TapService.Instance;
        // Without a connected TapService the event is dropped, and the accessibility reminder
        // check runs instead.
        if (service == null)
        {
            await CheckIfItsNeededToRemindTheUserAboutTheAccessibilitySettings();
            return;
        }

        // The navigation bar's left, middle and right thirds are Back, Home and Recents.
        if (ScreenHelper.IsOnNavBar(yPercent))
            service.PerformGlobalAction(xPercent < 100f / 3 ? Android.AccessibilityServices.GlobalAction.Back
                : xPercent < 200f / 3 ? Android.AccessibilityServices.GlobalAction.Home
                : Android.AccessibilityServices.GlobalAction.Recents);
        else
            service.Tap(ScreenHelper.PercentToPoint(xPercent, yPercent));
    }
}
