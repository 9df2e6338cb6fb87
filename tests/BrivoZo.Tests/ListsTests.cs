/*
 * Starts phones on a data folder whose settings file lists two recent IDs. Checks that tapping an
 * item fills the Remote box, that the Trusted list is saved across restarts on the same folder,
 * and that a quick second tap connects.
 */
using System.Text.Json;

namespace BrivoZo.Tests;

/// <summary>
/// The Recent and Trusted IDs lists.
/// </summary>
public class ListsTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public ListsTests(ServiceHost host) { _host = host; }

    static readonly string Office = InProcess.OtherId("444455556666777");
    static readonly string Home = InProcess.OtherId("888899990000111");

    /// <summary>
    /// Makes a fresh folder on each call, with Office (named) before Home (unnamed) in the recent
    /// list.
    /// </summary>
    static string DataWithRecentIds()
    {
        string data = Directory.CreateTempSubdirectory("brivozo-lists").FullName;
        File.WriteAllText(Path.Combine(data, "HD_Settings_V1.txt"), JsonSerializer.Serialize(new
        {
            RecentIDs = new[] { new { Id = Office, Name = "Office" }, new { Id = Home, Name = "" } }
        }));
        return data;
    }

    static PhoneProcess Start(string serviceUrl, string data)
    {
        var phone = new PhoneProcess("Lists", serviceUrl, data);
        phone.StartAndReadId();
        phone.WaitForScreen("button Connect To");
        return phone;
    }

    [Fact]
    public void TappedIdFliesIntoTheBoxAndTheTrustedListSurvivesARestart()
    {
        string data = DataWithRecentIds();
        // List items show the ID in 4-digit groups, followed by a dash and the name.
        string office = BrivoZo_Utils.SeparateIn4Digits(Office) + " - Office";
        using (var phone = Start(_host.Url, data))
        {
            phone.Send("tap " + office);
            phone.WaitForScreen("entry [Remote BrivoZo ID] " + BrivoZo_Utils.SeparateIn4Digits(Office));
            phone.Send("tap Add to my Trusted List");
            string screen = phone.Screen();
            Assert.Contains("text Trusted IDs\n  item " + office, screen);
        }
        // On the same folder again, the Trusted list comes back from the file, and Remove stays
        // disabled until an item is tapped.
        using (var phone = Start(_host.Url, data))
        {
            Assert.Contains("text Trusted IDs\n  item " + office, phone.Screen());
            Assert.Contains("button Remove from my Trusted List (disabled)", phone.Screen());
            phone.Send("tap " + office);
            phone.Send("wait 1");
            phone.Send("tap Remove from my Trusted List");
            Assert.DoesNotContain("text Trusted IDs\n  item", phone.Screen());
        }
        // A third start on the folder shows that the removal was saved.
        using (var phone = Start(_host.Url, data))
            Assert.DoesNotContain("text Trusted IDs\n  item", phone.Screen());
    }

    [Fact]
    public void SecondTapWithinHalfASecondConnects()
    {
        using var phone = Start(_host.Url, DataWithRecentIds());
        // Home has no name, so its item is the grouped ID alone; two taps in a row start the
        // connection.
        phone.Send("tap " + BrivoZo_Utils.SeparateIn4Digits(Home));
        phone.Send("tap " + BrivoZo_Utils.SeparateIn4Digits(Home));
        Assert.Contains("60 seconds remaining", phone.WaitForScreen("== WaitForAcceptance"));
    }
}
