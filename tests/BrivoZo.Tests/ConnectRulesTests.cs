/*
 * Drives the app in a separate phone process against the shared service host and checks the
 * Connect To rules. It types four IDs that are refused and expects their alerts, dismissing each
 * alert before the next ID. It also covers the waiting page that a good ID opens, which ends
 * either by a confirmed cancel or when the one-minute countdown runs out.
 */
namespace BrivoZo.Tests;

/// <summary>
/// The rules of Connect To: which IDs it refuses, and how waiting for acceptance ends.
/// </summary>
public class ConnectRulesTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public ConnectRulesTests(ServiceHost host) { _host = host; }

    [Fact]
    public void ConnectToRefusesEmptyShortWrongParityAndOwnIds()
    {
        using var phone = new PhoneProcess("Refuse", _host.Url);
        string ownId = phone.StartAndReadId();
        phone.WaitForScreen("button Connect To");
        // Builds a 16-digit ID with its last digit raised by one, 9 wrapping to 0, so only the
        // parity digit is wrong.
        string wrongParity = InProcess.OtherId().Substring(0, 15) + (InProcess.OtherId()[15] - '0' + 1) % 10;

        foreach (var (id, reason) in new[]
        {
            ("", "Please enter the BrivoZo ID"),
            ("1234 5678", "A BrivoZo ID has 16 digits."),
            (wrongParity, "This BrivoZo ID is not valid"),
            (ownId, "This is your own BrivoZo ID.")
        })
        {
            // The empty case types nothing and leaves the box empty.
            if (id.Length > 0)
                phone.Send("type Remote BrivoZo ID " + id);
            phone.Send("tap Connect To");
            phone.WaitFor("[alert] BrivoZo: " + reason);
            // Answers the alert so the loop goes on from the Connect page.
            phone.Send("yes");
        }
        Assert.Contains("== ConnectPage", phone.Screen());
    }

    /// <summary>
    /// Takes a fresh phone to the waiting page for remoteId, where the countdown starts at 60
    /// seconds.
    /// </summary>
    void WaitForAcceptanceOf(PhoneProcess phone, string remoteId)
    {
        phone.StartAndReadId();
        phone.WaitForScreen("button Connect To");
        phone.Send("type Remote BrivoZo ID " + remoteId);
        phone.Send("tap Connect To");
        phone.WaitForScreen("60 seconds remaining");
    }

    [Fact]
    public void CancelWhileWaitingReturnsToConnect()
    {
        using var phone = new PhoneProcess("Cancel", _host.Url);
        WaitForAcceptanceOf(phone, InProcess.OtherId("222233334444555"));
        phone.Send("tap Cancel");
        phone.WaitFor("[alert] Cancel: Are you sure you want to cancel waiting? [Yes/No]");
        phone.Send("no");
        Assert.Contains("== WaitForAcceptance", phone.Screen());
        phone.Send("tap Cancel");
        phone.WaitFor("[alert] Cancel:");
        phone.Send("yes");
        phone.WaitForScreen("== ConnectPage");
    }

    [Fact]
    public void WaitingEndsAfterAMinuteWithoutAnAnswer()
    {
        using var phone = new PhoneProcess("Timeout", _host.Url);
        WaitForAcceptanceOf(phone, InProcess.OtherId("333344445555666"));
        phone.WaitForScreen("10 seconds remaining", 60);
        // After the countdown the phone is back on Connect with no list item, so the unanswered ID
        // was not kept.
        Assert.DoesNotContain("item ", phone.WaitForScreen("== ConnectPage", 20));
    }
}
