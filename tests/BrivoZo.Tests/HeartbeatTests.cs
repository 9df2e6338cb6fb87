/*
 * Runs the phone against a service and reads the heartbeat area of the Connect page: the
 * registration answer on the expiry label, the Service light, the speed image and the upgrade
 * prompt. Most tests register the phone's ID on the shared host and wait for the next heartbeat to
 * show it. The unanswered case and the old-version case each point the phone at a port of their
 * own.
 */
extern alias ServiceStandIn;
using System.Globalization;
using Service = ServiceStandIn::BrivoZo.Server.ServiceStandIn;

namespace BrivoZo.Tests;

/// <summary>
/// The heartbeat: each registration answer on the expiry label and the lights, and the upgrade.
/// </summary>
public class HeartbeatTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public HeartbeatTests(ServiceHost host) { _host = host; }

    /// <summary>
    /// Formats a date as the expiry label shows it; for example, Day(12) is today plus twelve days,
    /// written as yyyy-MM-dd.
    /// </summary>
    static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    [Fact]
    public void HeartbeatShowsNotRegisteredWithTheLightsAndSpeed()
    {
        using var phone = new PhoneProcess("Beat", _host.Url);
        phone.StartAndReadId();
        string screen = phone.WaitForScreen("text Not Registered", 20);
        // Screen lines put the light image right above its label, so this matches the Service
        // light only.
        Assert.Contains("image red_green_lights_red.png\n  text Service", screen);
        Assert.Matches(@"image connection_speed_\d\.png", screen);
    }

    [Fact]
    public void RegisteredIdShowsItsExpiryAndDaysLeft()
    {
        using var phone = new PhoneProcess("Paid", _host.Url);
        _host.Service.Register(phone.StartAndReadId(), DateTime.Today.AddDays(12));
        string screen = phone.WaitForScreen("(12 days)", 20);
        Assert.Contains($"text {Day(12)} - (12 days)", screen);
        Assert.Contains("image red_green_lights_green.png\n  text Service", screen);
    }

    [Fact]
    public void ExpiredIdShowsExpired()
    {
        using var phone = new PhoneProcess("Lapsed", _host.Url);
        _host.Service.Register(phone.StartAndReadId(), DateTime.Today.AddDays(-3));
        phone.WaitForScreen("text Expired: " + Day(-3), 20);
    }

    [Fact]
    public void ServiceThatDoesNotAnswerShowsTheErrorAndItsFullText()
    {
        // Nothing listens on a fresh free port, so every call from the phone fails.
        using var phone = new PhoneProcess("Alone", $"http://127.0.0.1:{ServiceHost.FreePort()}{Service.PATH}");
        phone.StartAndReadId();
        Assert.Contains("image red_green_lights_orange.png\n  text Service", phone.WaitForScreen("text Error contacting server: ...", 20));
        Assert.Contains("image connection_speed_err.png", phone.Screen());

        // The label is shortened; tapping it shows the whole error text.
        phone.Send("tap Error contacting server: ...");
        phone.WaitForScreen("text Error contacting server: SOAP Call Failed:");
    }

    /// <summary>
    /// The phone writes decimals with a comma; its version 1.0 is still below 2.
    /// </summary>
    [Fact]
    public async Task NewerMinimalVersionAsksToUpgrade()
    {
        string root = "http://127.0.0.1:" + ServiceHost.FreePort();
        // A service of its own that demands version 2, disposed when the test ends.
        await using var service = await Service.StartAsync("--urls", root, "--MinimalVersion=2");
        using var phone = new PhoneProcess("Old", root + Service.PATH, locale: "de_DE.UTF-8");
        service.Register(phone.StartAndReadId(), DateTime.Today.AddDays(5));

        // The upgrade button stands where File Transfer would otherwise be.
        Assert.DoesNotContain("button File Transfer", phone.WaitForScreen("button Please Upgrade!", 20));
        phone.Send("tap Please Upgrade!");
        phone.WaitFor("[alert] BrivoZo: This version of BrivoZo is too old");
    }
}
