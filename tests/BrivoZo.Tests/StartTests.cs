/*
 * Starts phone processes and checks the Welcome page and the Local ID on the Connect page, shown
 * in 4-digit groups. Also checks the ID's parity digit, that the ID repeats for the same phone
 * name, and that leaving the Remote box hides the soft keyboard.
 */
using System.Text.RegularExpressions;

namespace BrivoZo.Tests;

/// <summary>
/// The start, the Remote ID box hiding the soft keyboard, and the device ID the Connect page shows.
/// </summary>
public class StartTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public StartTests(ServiceHost host) { _host = host; }

    [Fact]
    public void StartOpensConnectWithTheIdIn4DigitGroups()
    {
        using var phone = new PhoneProcess("Start1", _host.Url);
        Assert.Contains("button Start", phone.WaitForScreen("== WelcomePage"));
        phone.Send("tap Start");
        Assert.Matches(@"entry \[Local BrivoZo ID\] \d{4} \d{4} \d{4} \d{4}\n", phone.WaitForScreen("== ConnectPage"));
    }

    [Fact]
    public void DeviceIdHasItsParityDigitAndStaysTheSameForOneDevice()
    {
        // Makes two runs named Same and one named Other, each closed before the next starts.
        string first, again, other;
        using (var phone = new PhoneProcess("Same", _host.Url))
            first = phone.StartAndReadId();
        using (var phone = new PhoneProcess("Same", _host.Url))
            again = phone.StartAndReadId();
        using (var phone = new PhoneProcess("Other", _host.Url))
            other = phone.StartAndReadId();

        Assert.Matches(@"^\d{16}$", first);
        // The 16th digit is the parity digit of the first 15.
        Assert.Equal(first[15] - '0', BrivoZo_Utils.GetParityDigit(first.Substring(0, 15)));
        Assert.Equal(first, again);
        Assert.NotEqual(first, other);
    }

    [Fact]
    public void LeavingTheRemoteIdBoxHidesTheSoftKeyboard()
    {
        using var phone = new PhoneProcess("Keyboard", _host.Url);
        phone.StartAndReadId();
        phone.WaitForScreen("entry [Remote BrivoZo ID]");
        phone.Send("type Remote BrivoZo ID 1234");
        // Expects the device line that reports the soft keyboard as hidden.
        phone.WaitFor("[device] soft keyboard hidden");
    }
}
