/*
 * Checks the Connectivity check picker on the Settings page. The Internet light follows the
 * endpoint the picker names, and the choice is written to preferences.json at once and shown again
 * when the page is reopened from the flyout.
 */
namespace BrivoZo.Tests;

/// <summary>
/// The Internet light and the Settings page that chooses what it checks.
/// </summary>
public class SettingsTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public SettingsTests(ServiceHost host) { _host = host; }

    [Fact]
    public void InternetLightFollowsTheEndpointChosenInSettings()
    {
        // The extra arguments preset the check to the host's own URL, which answers, so the light
        // turns green.
        using var phone = new PhoneProcess("Net", _host.Url, null, null, "--pref", "ConnectivityOption=" + _host.Url);
        phone.StartAndReadId();
        phone.WaitForScreen("image red_green_lights_green.png\n  text Internet", 15);

        phone.Send("swipe left");
        phone.Send("type Connectivity check Google");
        phone.Send("swipe right");
        // Tapping the light runs the check again with the new choice.
        phone.Send("tap Internet");
        phone.WaitForScreen("image red_green_lights_red.png\n  text Internet", 8);
    }

    [Fact]
    public void SettingsOpensBySwipeAndFlyoutAndKeepsTheChoice()
    {
        using var phone = new PhoneProcess("Prefs", _host.Url);
        phone.StartAndReadId();
        phone.Send("swipe left");
        Assert.Contains("picker [Connectivity check] Google of Google, Microsoft, Apple", phone.WaitForScreen("== SettingsPage"));
        phone.Send("type Connectivity check Apple");
        Assert.Contains("picker [Connectivity check] Apple", phone.Screen());
        Assert.Contains("\"ConnectivityOption\":\"Apple\"", File.ReadAllText(Path.Combine(phone.Data, "preferences.json")));

        phone.Send("swipe right");
        phone.WaitForScreen("== ConnectPage");
        // Opens the flyout menu.
        phone.Send("tap ≡");
        Assert.Contains("flyout Connect, Settings", phone.Screen());
        phone.Send("tap Settings");
        Assert.Contains("picker [Connectivity check] Apple", phone.WaitForScreen("== SettingsPage"));
    }
}
