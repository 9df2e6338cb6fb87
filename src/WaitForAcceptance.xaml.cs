/*
 * Shows a waiting page for a remote ID and name, counts down from 60 seconds, and asks a web
 * service every 5 seconds whether that connection was accepted. Callers await ResultTask, which
 * gets true on acceptance and false on timeout, a confirmed cancel, or the page disappearing. The
 * two loops started in OnAppearing share _remainingSeconds and _isCompleted. CompleteWithResult
 * sets the flag, cancels both loops, sets the result and pops the page if it is still on the
 * navigation stack.
 */
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.ApplicationModel;
using BrivoZo.Platforms.Android;
using Microsoft.Maui.Storage;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace BrivoZo;

public partial class WaitForAcceptance : ContentPage
{
    private readonly string RemoteID;
    private readonly string RemoteName;
    /// <summary>
    /// Only the first TrySetResult counts, so a later false from OnDisappearing after a pop changes
    /// nothing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _resultTcs;

    private CancellationTokenSource? _countdownCts;
    private CancellationTokenSource? _checkCts;

    private const int TOTAL_TIMEOUT_SECONDS = 60;
    private const int CHECK_INTERVAL_MS = 5000;

    private int _remainingSeconds;
    /// <summary>
    /// Lets CompleteWithResult act only once, whichever loop or button reaches it first.
    /// </summary>
    private bool _isCompleted;
    /// <summary>
    /// Task that completes when user accepts or rejects
    /// </summary>
    public Task<bool> ResultTask => _resultTcs.Task;

    public WaitForAcceptance(string _RemoteID, string _RemoteName)
    {
        InitializeComponent();
        this.RemoteID = _RemoteID;
        this.RemoteName = _RemoteName;
        _resultTcs = new TaskCompletionSource<bool>();
        _remainingSeconds = TOTAL_TIMEOUT_SECONDS;

        // إعداد النص
        WaitingLabel.Text = "We are waiting for " + Environment.NewLine + Environment.NewLine + BrivoZo_Utils.SeparateIn4Digits(RemoteID) + Environment.NewLine + RemoteName + Environment.NewLine + Environment.NewLine + "to accept you...";
         
        // Shows "60 seconds remaining" in black before the page appears.
        UpdateCountdownDisplay();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // New token sources are made on each appearance, but _remainingSeconds is not reset, so a
        // reappearing page resumes from where it stopped.
        StartCountdown();
        StartAcceptanceChecking();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Leaving the page ends both the countdown and the polling.
        StopAllTimers();

        // If page disappears without explicit result, ALWAYS return false
        if (!_isCompleted)
        {
            _resultTcs.TrySetResult(false);
        }
    }

    private void StartCountdown()
    {
        _countdownCts = new CancellationTokenSource();

        // Not awaited, so OnAppearing returns at once while the loop runs on its own.
        _ = RunCountdownAsync(_countdownCts.Token);
    }

    private void StartAcceptanceChecking()
    {
        _checkCts = new CancellationTokenSource();

        _ = RunAcceptanceCheckingAsync(_checkCts.Token);
    }

    private async Task RunCountdownAsync(CancellationToken cancellationToken)
    {
        while (_remainingSeconds > 0 && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancelling the token makes this delay throw TaskCanceledException, which ends
                // the loop below.
                await Task.Delay(1000, cancellationToken);

                if (!cancellationToken.IsCancellationRequested)
                {
                    _remainingSeconds--;
                    UpdateCountdownDisplay();

                    // On the 60th tick the count goes from 1 to 0 and the wait ends with false.
                    if (_remainingSeconds <= 0)
                    {
                        await CompleteWithResult(false, "Time expired");
                        break;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    private async Task RunAcceptanceCheckingAsync(CancellationToken cancellationToken)
    {
        if (!_isCompleted)
        {
            // The first check runs at once, so checks fall at about 0, 5, 10 seconds and so on.
            await CheckAcceptanceAsync();
        }

        while (!cancellationToken.IsCancellationRequested && !_isCompleted && _remainingSeconds > 0)
        {
            try
            {
                await Task.Delay(CHECK_INTERVAL_MS, cancellationToken);

                if (!cancellationToken.IsCancellationRequested && !_isCompleted && _remainingSeconds > 0)
                {
                    await CheckAcceptanceAsync();
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
            }
        }
    }

    private async Task CheckAcceptanceAsync()
    {
        try
        {
            // A failing service call is swallowed and counts as not accepted, so polling goes on.
            var isAccepted = await CheckAcceptanceFromRemoteAsync();

            if (isAccepted)
            {
                await CompleteWithResult(true, "Accepted by remote user");
            }
        }
        catch (Exception ex)
        {
        }
    }

    private async Task<bool> CheckAcceptanceFromRemoteAsync()
    {
        BrivoZoWebServiceClient webServiceClient = new BrivoZoWebServiceClient();
        return await webServiceClient.IsConnectionAccepted(RemoteID);
    }

    private void UpdateCountdownDisplay()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CountdownLabel.Text = $"{_remainingSeconds} seconds remaining";

            // Thresholds give red at 10 or fewer, orange from 11 to 30 and black above; for
            // example 25 shows orange.
            if (_remainingSeconds <= 10)
            {
                CountdownLabel.TextColor = Colors.Red;
            }
            else if (_remainingSeconds <= 30)
            {
                CountdownLabel.TextColor = Colors.Orange;
            }
            else
            {
                CountdownLabel.TextColor = Colors.Black;
            }
        });
    }

    private async Task CompleteWithResult(bool result, string reason)
    {
        if (_isCompleted) return;

        _isCompleted = true;
        // Both loops are cancelled before the result is set, so no further tick or check follows
        // completion.
        StopAllTimers();

        _resultTcs.TrySetResult(result);

        // Close page on main thread
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // The pop is skipped when the page has already left the stack.
            if (Navigation.NavigationStack.Contains(this))
            {
                await Navigation.PopAsync();
            }
        });
    }

    private void StopAllTimers()
    {
        _countdownCts?.Cancel();
        _countdownCts?.Dispose();
        // Setting the fields to null lets a second call, such as from OnDisappearing after
        // completion, skip the disposed sources.
        _countdownCts = null;

        _checkCts?.Cancel();
        _checkCts?.Dispose();
        _checkCts = null;
    }

    private async void CancelButton_Clicked(object sender, EventArgs e)
    {
        await CancelWaitingAsync();
    }

    private async Task CancelWaitingAsync()
    {
        var confirm = await DisplayAlertAsync(
            "Cancel",
            "Are you sure you want to cancel waiting?",
            "Yes",
            "No");

        // Answering No leaves both loops running.
        if (confirm)
        {
            // result = false and close page
            await CompleteWithResult(false, "User cancelled");
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CancelWaitingAsync();
        // Returning true blocks the default back navigation; the page closes only through a
        // confirmed cancel.
        return true;
    }
}
