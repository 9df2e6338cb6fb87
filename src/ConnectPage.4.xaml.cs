using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;
using BrivoZo;

namespace BrivoZo;

public partial class ConnectPage : ContentPage
{
    // Ù‡Ù…Ù‡ Ø±Ú©ÙˆØ±Ø¯Ù‡â€ŒÙ‡Ø§ÛŒ Ø³Ø§Ø®ØªÙ‡ Ø´Ø¯Ù‡
    public ObservableCollection<LorbeniaIdEntry> Entries { get; } = new();
    // Ù…Ù†Ø¨Ø¹ Ù†Ù…Ø§ÛŒØ´ Ú©Ù‡ Ø¨Ø± Ø§Ø³Ø§Ø³ Ø¬Ø³ØªØ¬Ùˆ ÙÛŒÙ„ØªØ± Ù…ÛŒâ€ŒØ´ÙˆØ¯
    public ObservableCollection<LorbeniaIdEntry> FilteredEntries { get; } = new();

    private string? _passwordFilter;

    // ØªÙˆÚ©Ù† Ø¨Ø±Ø§ÛŒ Ù„ØºÙˆ ÙˆØ¸Ø§ÛŒÙ debounce
    private CancellationTokenSource? _passwordFilterCts;

    // debounce Ø¯Ù‚ÛŒÙ‚Ù‡â€ŒØ§ÛŒ Ø¨Ø±Ø§ÛŒ Ø¨Ù‡Ø¨ÙˆØ¯ Ú©Ø§Ø±Ø§ÛŒÛŒ ÙÛŒÙ„ØªØ± (Ø¨Ø± Ø­Ø³Ø¨ ms)
    private const int PasswordFilterDebounceMs = 120;

    /// <summary>
    /// Assigning the current value returns early, so no refresh is scheduled; each real change
    /// restarts the debounce.
    /// </summary>
    public string PasswordFilter
    {
        get => _passwordFilter ?? string.Empty;
        set
        {
            if (_passwordFilter == value) return;
            _passwordFilter = value;
            OnPropertyChanged();

            // Ø¢Ù¾Ø¯ÛŒØª Ú©Ø§Ù…Ù„ Ù…Ú©Ø§Ù†ÛŒØ²Ù… Ù†Ù…Ø§ÛŒØ´ Ø¨Ø§ debounce Ø¨Ø±Ø§ÛŒ Ø¬Ù„ÙˆÚ¯ÛŒØ±ÛŒ Ø§Ø² Ú©Ù†Ø¯ÛŒ
            _ = RefreshFilteredEntriesDebouncedAsync();
        }
    }

    public ConnectPage()
    {
        InitializeComponent();
        BindingContext = this;
        // Entries must be filled before the first refresh, which runs with an empty filter and so
        // shows all 2,222 entries after the delay.
        PopulateEntries(2_222);
        // ØªÙ†Ø¸ÛŒÙ… Ø§ÙˆÙ„ÛŒÙ‡Ù” Ù†Ù…Ø§ÛŒØ´
        _ = RefreshFilteredEntriesDebouncedAsync();
    }

    private static DataTemplate CreateEntryTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                Padding = new Thickness(5),
                FontSize = 16
            };
            // Only the display ID is shown; the password is used just for filtering.
            label.SetBinding(Label.TextProperty, nameof(LorbeniaIdEntry.MyLorbeniaIDDisplay));
            return label;
        });
    }

    // Ù…Ø«Ø§Ù„ Ø³Ø§Ø¯Ù‡ Ø¨Ø±Ø§ÛŒ Ù¾Ø± Ú©Ø±Ø¯Ù† Entries
    private void PopulateEntries(int count)
    {
        Entries.Clear();
        for (int i = 1; i <= count; i++)
        {
            // For i = 7 this gives "ID-000007" and "pass007"; D3 only pads, so i = 1234 gives
            // "pass1234".
            var id = new LorbeniaIdEntry
            {
                MyLorbeniaID = i.ToString(),
                MyLorbeniaIDDisplay = $"ID-{i:D6}", // 6 Ø±Ù‚Ù… Ù†Ù…Ø§ÛŒØ´ÛŒ
                MyPassword = $"pass{i:D3}"       // 3 Ø±Ù‚Ù… Ø±Ù…Ø²
            };
            Entries.Add(id);
        }
    }

    // debounce Ø¨Ø±Ø§ÛŒ Ø¢Ù¾Ø¯ÛŒØª FilteredEntries
    private async Task RefreshFilteredEntriesDebouncedAsync()
    {
        // Ù„ØºÙˆ ØªÙ…Ø§Ù… Ø¹Ù…Ù„ÛŒØ§Øª ÙÛŒÙ„ØªØ± Ù‚Ø¨Ù„ÛŒ
        _passwordFilterCts?.Cancel();
        _passwordFilterCts?.Dispose();
        // Each call cancels the previous wait, so typing within 120 ms of the last change means
        // only the final value gets filtered.
        _passwordFilterCts = new CancellationTokenSource();
        var token = _passwordFilterCts.Token;

        try
        {
            // ØªØ§Ø®ÛŒØ± Ú©ÙˆÚ†Ú© (debounce) ØªØ§ Ú©Ø§Ø±Ø¨Ø± ØªØ§ÛŒÙ¾ Ø±Ø§ Ù…ØªÙˆÙ‚Ù Ú©Ù†Ø¯
            await Task.Delay(PasswordFilterDebounceMs, token);

            // Covers a cancellation that arrives after the delay has finished but before filtering
            // starts.
            if (token.IsCancellationRequested) return;

            await UpdateFilteredEntriesAsync();
        }
        catch (TaskCanceledException)
        {
            // Ù„ØºÙˆ Ø´Ø¯ - Ú†ÛŒØ²ÛŒ Ù†ÛŒØ§Ø² Ø¨Ù‡ Ù„Ø§Ú¯ Ù†ÛŒØ³Øª
        }
        catch (Exception)
        {
            // Ø®Ø·Ù‡Ø§ Ø±Ø§ Ø¨Ù‡ Ø®Ø±ÙˆØ¬ÛŒ Ù¾Ø±ØªØ§Ø¨ Ù†Ù…ÛŒâ€ŒÚ©Ù†ÛŒÙ…Ø› Ù…ÛŒâ€ŒØªÙˆØ§Ù†ÛŒØ¯ Ù„Ø§Ú¯ Ú©Ù†ÛŒØ¯
        }
    }

    // Ø¹Ù…Ù„ÛŒØ§Øª Ø¢Ù¾Ø¯ÛŒØª Ø¯Ø± BackgroundØŒ Ø³Ù¾Ø³ ØªØ¹ÙˆÛŒØ¶ Ù„ÛŒØ³Øª Ø¯Ø± MainThread
    private async Task UpdateFilteredEntriesAsync()
    {
        // Ú©Ù¾ÛŒ Ø§Ù…Ù† Ø§Ø² Ù…Ù†Ø§Ø¨Ø¹
        var entriesSnapshot = Entries.ToList();
        // The snapshot and filter are taken here, before Task.Run, so the background work never
        // reads the observable collection or the property.
        var filter = PasswordFilter?.ToLowerInvariant() ?? string.Empty;

        // Ø§Ù†Ø¬Ø§Ù… ÙÛŒÙ„ØªØ± Ø¯Ø± ØªØ±Ø¯ Ø¨Ú©Ú¯Ø±Ø§Ù†Ø¯ (Ø¨Ø±Ø§ÛŒ Ø­Ø¬Ù… Ø¨Ø²Ø±Ú¯ Ù…ÙÛŒØ¯)
        var filtered = await Task.Run(() =>
        {
            // An empty filter keeps every entry; otherwise matching ignores case, e.g. "PASS01"
            // matches "pass010".
            if (string.IsNullOrEmpty(filter))
                return entriesSnapshot;

            // Ù†Ú©ØªÙ‡: ContainsØŒ StartsWith ÛŒØ§ ... Ø¨Ø±Ø§ÛŒ Ø³Ø§Ø¯Ú¯ÛŒ Contains Ù‡Ù…Ø§Ù†Ù†Ø¯ Ù‚Ø¨Ù„
            return entriesSnapshot
                .Where(x => !string.IsNullOrEmpty(x.MyPassword) &&
                            x.MyPassword.ToLowerInvariant().Contains(filter))
                .ToList();
        });

        // ØªØ¹ÙˆÛŒØ¶ Ù„ÛŒØ³Øª Ù†Ù…Ø§ÛŒØ´ÛŒ Ø¯Ø± MainThread
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // FilteredEntries is changed only on the main thread, where the UI handles its change
            // notifications.
            FilteredEntries.Clear();
            foreach (var item in filtered)
                FilteredEntries.Add(item);
        });
    }
}
