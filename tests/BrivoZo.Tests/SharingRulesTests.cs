/*
 * Runs a registered sharer phone while in-process clients act as viewers that ask through the
 * service. Each request first raises an accept alert, unless the ID is trusted or already
 * accepted, and then a consent prompt; only after both does Stop Sharing Screen appear. The tests
 * then send mouse events through the viewer client and read the device lines in the phone's output
 * for the navigation bar, the tap reminder and the upload counter.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using static BrivoZo.BrivoZo_Utils;

namespace BrivoZo.Tests;

/// <summary>
/// The rules of sharing the screen and of remote control, on a registered sharer phone; this
/// test plays the viewers through the app's own web service client.
/// </summary>
[Collection("in-process")]
public class SharingRulesTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public SharingRulesTests(ServiceHost host) { _host = host; }

    /// <summary>
    /// Registers the ID for 30 days and waits until the heartbeat shows it, so requests reach a
    /// registered sharer.
    /// </summary>
    string StartRegistered(PhoneProcess sharer)
    {
        string id = sharer.StartAndReadId();
        _host.Service.Register(id, DateTime.Today.AddDays(30));
        sharer.WaitForScreen("(30 days)", 20);
        return id;
    }

    /// <summary>
    /// Sends a screen sharing request as viewerId; the caller disposes the returned client.
    /// </summary>
    async Task<BrivoZoWebServiceClient> Ask(string viewerId, string sharerId)
    {
        var viewer = InProcess.ClientAs(viewerId, _host.Url);
        await viewer.SendTheConnectionRequest(sharerId, BrivoZoWebServiceClient.RequestType.ScreenSharing);
        return viewer;
    }

    async Task<BrivoZoWebServiceClient> Share(PhoneProcess sharer, string viewerId, string sharerId)
    {
        var viewer = await Ask(viewerId, sharerId);
        sharer.WaitFor("[alert] BrivoZo: Do you accept", 20);
        sharer.Send("yes");
        // The consent prompt follows the accept alert, and both must be answered yes.
        sharer.WaitFor("[consent]");
        sharer.Send("yes");
        sharer.WaitForScreen("button Stop Sharing Screen");
        return viewer;
    }

    [Fact]
    public async Task RefusedConsentRejectsTheRequest()
    {
        using var sharer = new PhoneProcess("NoConsent", _host.Url);
        using var viewer = await Ask(InProcess.OtherId("101010101010101"), StartRegistered(sharer));
        sharer.WaitFor("[alert] BrivoZo: Do you accept", 20);
        sharer.Send("yes");
        sharer.WaitFor("[consent]");
        sharer.Send("no");
        sharer.WaitFor("[alert] BrivoZo: You REJECTED the request.");
        sharer.Send("yes");
        Assert.DoesNotContain("Stop Sharing Screen", sharer.Screen());
    }

    [Fact]
    public async Task TrustedAndAlreadyAcceptedIdsAreNotAskedAgain()
    {
        string trusted = InProcess.OtherId("202020202020202"), known = InProcess.OtherId("303030303030303");
        string data = Directory.CreateTempSubdirectory("brivozo-trusted").FullName;
        // Writes a settings file that already trusts one ID, to be used as the phone's data
        // folder.
        File.WriteAllText(Path.Combine(data, "HD_Settings_V1.txt"), JsonSerializer.Serialize(new { TrustedIDs = new[] { new { Id = trusted, Name = "Help desk" } } }));
        using var sharer = new PhoneProcess("Trusting", _host.Url, data);
        string sharerId = StartRegistered(sharer);

        using (await Ask(trusted, sharerId))
        {
            // The trusted ID goes straight to consent, without the accept alert.
            sharer.WaitFor("[consent]", 20);
            sharer.Send("yes");
            sharer.WaitForScreen("button Stop Sharing Screen");
            sharer.Send("tap Stop Sharing Screen");
        }
        using (await Share(sharer, known, sharerId))
            sharer.Send("tap Stop Sharing Screen");
        // known was accepted once through Share, so this request also skips the alert. The single
        // match below is the alert that Share answered.
        using (await Ask(known, sharerId))
            sharer.WaitFor("[consent]", 20);
        Assert.Single(Regex.Matches(sharer.Output, "Do you accept"));
    }

    [Fact]
    public async Task TapsOnTheNavigationBarThirdsAreBackHomeAndRecents()
    {
        using var sharer = new PhoneProcess("NavBar", _host.Url);
        string sharerId = StartRegistered(sharer);
        using var viewer = await Share(sharer, InProcess.OtherId("404040404040404"), sharerId);
        // Taps on the device need the accessibility service on.
        sharer.Send("accessibility on");
        sharer.WaitFor("[device] accessibility service on");

        // x is a fraction of the width. At y 0.97 the bar is split into thirds, so x values of
        // 0.1, 0.5 and 0.9 hit Back, Home and Recents.
        foreach (var (x, action) in new[] { (0.1, "Back"), (0.5, "Home"), (0.9, "Recents") })
        {
            await viewer.SendMouseEvent(sharerId, LorbeniaEvents.MouseClick_Left, x, 0.97);
            sharer.WaitFor("[device] global action " + action, 10);
        }
        // Above the bar, at y 0.9, the click becomes a plain tap in device pixels.
        await viewer.SendMouseEvent(sharerId, LorbeniaEvents.MouseClick_Left, 0.5, 0.9);
        sharer.WaitFor("[device] tap at 360,1440", 10);
    }

    [Fact]
    public async Task TapWithoutTheAccessibilityServiceRemindsAtMostOnceAMinute()
    {
        using var sharer = new PhoneProcess("Reminder", _host.Url);
        string sharerId = StartRegistered(sharer);
        var pageShown = DateTime.Now;
        using var viewer = await Share(sharer, InProcess.OtherId("505050505050505"), sharerId);

        // Sends the first tap just over a minute after pageShown.
        await Task.Delay(pageShown.AddSeconds(62) - DateTime.Now);
        await viewer.SendMouseEvent(sharerId, LorbeniaEvents.MouseClick_Left, 0.5, 0.5);
        sharer.WaitFor("[alert] BrivoZo: Your supported wants to Tap on your screen", 10);
        sharer.Send("yes");

        // A second tap within the minute brings no second reminder, and without the accessibility
        // service no tap reaches the device.
        await viewer.SendMouseEvent(sharerId, LorbeniaEvents.MouseClick_Left, 0.5, 0.5);
        await Task.Delay(3000);
        Assert.Single(Regex.Matches(sharer.Output, "Your supported wants to Tap"));
        Assert.DoesNotContain("[device] tap at", sharer.Output);
    }

    [Fact]
    public async Task StopSharingScreenEndsTheUploads()
    {
        using var sharer = new PhoneProcess("Stopper", _host.Url);
        using var viewer = await Share(sharer, InProcess.OtherId("606060606060606"), StartRegistered(sharer));
        sharer.WaitForScreen(") sent = ");

        sharer.Send("tap Stop Sharing Screen");
        sharer.Send("wait 1");
        // Reads N from the "text N) sent" line of the screen.
        string Sent() => Regex.Match(sharer.Screen(), @"text (\d+)\) sent").Groups[1].Value;
        string stopped = Sent();
        // The count must not move over a second and a half.
        await Task.Delay(1500);
        Assert.Equal(stopped, Sent());
        Assert.Contains("button Connect To", sharer.Screen());
    }
}
