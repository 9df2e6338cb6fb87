using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using BrivoZo.Helpers;
using BrivoZo.Services.Hub;
using BrivoZo.Services.RelayConnection;
using BrivoZo.WorkRead;
using Microsoft.Maui.Controls;

namespace BrivoZo;

public class RecentIdItem
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class PersonalInfoDto
{
    [JsonPropertyName("alias")]
    public string? Alias { get; set; }

    [JsonPropertyName("banned")]
    public bool? Banned { get; set; }
}

public partial class ConnectPage : ContentPage
{
    /// <summary>
    /// Shared for the page type so repeated requests reuse one client instead of opening new
    /// sockets each time.
    /// </summary>
    private static readonly HttpClient _httpForTips = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private readonly bool configSet = Config.IsInvalidSignatureFileOrNoSignatureFile();
    private AppConfig config;

    public ConnectPage()
    {
        InitializeComponent();
        config = Config.LoadSettings();

        BindingContext = this;

        NavigationPage.SetHasNavigationBar(this, false);

        SizeChanged += ResponsiveManager.OnConnectPageSizeChanged;
        this.SizeChanged += OnPageSizeChanged;

        RecentIDs = new ObservableCollection<RecentIdItem>();

        lblRecentIDs.ScaleTo(1, 300);
        lblTrustedIDs.ScaleTo(1, 300);

        ApplyAppTheme(Config.GetBackgroundColor());

        SubscribeToCloseConnectionsMessages();
        _ = SubscribeToConnectivityEvents();

        var sub = new BrivoZo.AvailabilityHubSubscriber();
        sub.UpdateReceived += (txt, fg) =>
        {
            // The hub raises updates off the UI thread, and MAUI controls may only be touched on
            // the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FlyingIdLabel.Text = txt;
                FlyingIdLabel.TextColor = fg;
                FlyingIdLabel.IsVisible = true;
                FlyingIdLabel.ScaleTo(1, 250);
            });
        };
        _ = sub.StartAsync(); // start SignalR immediately
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (HamburgerButton != null) HamburgerButton.IsVisible = true;

        var newConfig = Config.LoadSettings();
        // Comparing the cached config with a fresh load catches a change of identity made on
        // another page; only then is the rate cache for the old identity dropped.
        if (!Services.HubRateProvider.SameIdentity(config, newConfig))
        {
            Services.HubRateProvider.BustCache(config);
        }

        // Swapped in only after the comparison, because BustCache needs the previous config.
        config = newConfig;

        _ = LoadExpirationDateAsync();
        _ = LoadMyInfoThenPrefillReportAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Handlers added in the constructor are removed here, but the constructor does not run
        // again when the page reappears, so sizing stops after the first disappear.
        _closedResizeWindow = false;
        SizeChanged -= ResponsiveManager.OnConnectPageSizeChanged;
        this.SizeChanged -= OnPageSizeChanged;
    }

    protected override bool OnBackButtonPressed()
    {
        if (IsSideMenuOpen)
        {
            CloseSideMenuInstant();
            return true;
        }

        // Returning false lets the system handle Back when the side menu is closed.
        return false;
    }

    private async Task LoadExpirationDateAsync()
    {
        try
        {
            var url = $"{ApiEndpoints.Hamilive}{config.DesktopKey}.txt";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var dateStr = (await http.GetStringAsync(url)).Trim();

            // The text is parsed with the device culture; any reply that does not parse, or a
            // failed request, leaves the "Expires: ..." placeholder.
            if (DateTime.TryParse(dateStr, out var expirationDate))
            {
                LblExpiration.Text = $"Expires: {expirationDate.ToString("dd MMM, yyyy")}";
            }
            else
            {
                LblExpiration.Text = "Expires: ...";
            }
        }
        catch
        {
            LblExpiration.Text = "Expires: ...";
        }
    }
}
