/*
 * Runs the app's own client and settings classes inside the test process. Request parsing is fed
 * fixed answers from a throwaway service. The settings tests write the settings file under
 * InProcess.Data and read it back through the shared BrivoZoSettings.Instance, so the in-process
 * collection keeps them from running in parallel with the other classes in it.
 */
using System.Text.Json;
using static BrivoZo.BrivoZoWebServiceClient;

namespace BrivoZo.Tests;

/// <summary>
/// Rules of the app's own classes, run in this process.
/// </summary>
[Collection("in-process")]
public class InProcessTests
{
    /// <summary>
    /// The value is discarded; only the read of InProcess.Data matters here.
    /// </summary>
    public InProcessTests() { _ = InProcess.Data; }

    /// <summary>
    /// Makes a service that answers SendCommand with the given text and a client, as some other ID,
    /// aimed at that service. It returns what AnyRequests makes of the text, and both are disposed
    /// afterwards.
    /// </summary>
    static async Task<Request> AnyRequestsAnswered(string answer)
    {
        using var service = new FixedAnswerService("SendCommand", answer);
        using var client = InProcess.ClientAs(InProcess.OtherId(), service.Url);
        return await client.AnyRequests();
    }

    [Fact]
    public async Task AnyRequestsTellsScreenSharingFileTransferBothAndMalformedAnswersApart()
    {
        string id = InProcess.OtherId("987654321098765");

        var sharing = await AnyRequestsAnswered("REQUESTER_ID=" + id);
        Assert.Equal((RequestType.ScreenSharing, id), (sharing.Type, sharing.RequesterID));

        var transfer = await AnyRequestsAnswered("FLTRANSFER_REQ_ID=" + id);
        Assert.Equal((RequestType.FileTransfer, id), (transfer.Type, transfer.RequesterID));

        var both = await AnyRequestsAnswered("FLTRANSFER_REQ_ID=" + id + " REQUESTER_ID=" + id);
        // With both keys present, screen sharing wins.
        Assert.Equal((RequestType.ScreenSharing, id), (both.Type, both.RequesterID));

        var malformed = await AnyRequestsAnswered("REQUESTER_ID=12345");
        // The text is too short to be an ID, so the type is None, but the text is still handed
        // back.
        Assert.Equal((RequestType.None, "12345"), (malformed.Type, malformed.RequesterID));

        var none = await AnyRequestsAnswered("");
        Assert.Equal((RequestType.None, ""), (none.Type, none.RequesterID));
    }

    static string SettingsFile => Path.Combine(InProcess.Data, "HD_Settings_V1.txt");

    [Fact]
    public async Task SettingsReadEmptyListsFromAMissingEmptyOrBrokenFile()
    {
        foreach (var content in new[] { null, "  ", "{ not json" })
        {
            // Adds a stale entry first, so an empty list afterwards shows that the read cleared
            // it.
            BrivoZoSettings.Instance.RecentIDs.Add(new LorbeniaIdEntry { Id = "1" });
            if (content == null) File.Delete(SettingsFile); else File.WriteAllText(SettingsFile, content);

            await BrivoZoSettings.ReadAsync();

            Assert.Empty(BrivoZoSettings.Instance.RecentIDs);
            Assert.Empty(BrivoZoSettings.Instance.TrustedIDs);
            Assert.Empty(BrivoZoSettings.Instance.Options);
        }
    }

    [Fact]
    public async Task RecentIdsKeepTheNewestFirstOnceEachWithTheirNames()
    {
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new
        {
            RecentIDs = new[] { new { Id = "A", Name = "Office" }, new { Id = "B", Name = "" } },
            Options = new Dictionary<string, object> { ["lan_discovery_option"] = true, ["quality"] = 70 }
        }));
        await BrivoZoSettings.ReadAsync();

        // The file starts as A, B. Adding B gives B, A; adding A gives A, B; the new C goes in
        // front with its name, giving C, A, B.
        await BrivoZoSettings.AddRecentIdAsync("B");
        await BrivoZoSettings.AddRecentIdAsync("A");
        await BrivoZoSettings.AddRecentIdAsync("C", "Home");

        Assert.Equal(new[] { "C - Home", "A - Office", "B" }, BrivoZoSettings.GetRecentDisplayList().Select(e => e.Id + (e.Name == "" ? "" : " - " + e.Name)));

        await BrivoZoSettings.AddTrustedIdAsync("A", "Office");
        // A second add of a trusted ID neither adds it again nor renames it. Rereading the file
        // shows that both lists were saved.
        await BrivoZoSettings.AddTrustedIdAsync("A", "Other name");
        await BrivoZoSettings.ReadAsync();
        Assert.Equal("Office", Assert.Single(BrivoZoSettings.GetTrustedDisplayList()).Name);
        Assert.Equal("C", BrivoZoSettings.Instance.RecentIDs[0].Id);

        Assert.True(BrivoZoSettings.GetOption<bool>("lan_discovery_option"));
        Assert.Equal(70, BrivoZoSettings.GetOption<int>("quality"));
        // A string option is converted when it is read; a missing or unconvertible one gives 0.
        BrivoZoSettings.Instance.Options["runtime"] = "42";
        Assert.Equal(42, BrivoZoSettings.GetOption<int>("runtime"));
        Assert.Equal(0, BrivoZoSettings.GetOption<int>("missing"));
        BrivoZoSettings.Instance.Options["broken"] = "not a number";
        Assert.Equal(0, BrivoZoSettings.GetOption<int>("broken"));
    }
}
