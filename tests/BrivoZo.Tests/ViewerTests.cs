/*
 * Runs a viewer phone while an in-process client plays the remote device. ConnectAndAccept takes
 * the phone to the waiting page and has the remote read and accept the request. The tests then
 * check the Mirror page, the frame the remote sends, zoom and double-tap events, and that leaving
 * Mirror ends the accepted connection.
 */
namespace BrivoZo.Tests;

/// <summary>
/// Connect To and Mirror on a viewer phone; this test plays the remote device through the app's
/// own web service client.
/// </summary>
[Collection("in-process")]
public class ViewerTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public ViewerTests(ServiceHost host) { _host = host; }

    /// <summary>
    /// The viewer asks for the remote's screen; the remote sees the request and accepts it.
    /// </summary>
    async Task<(BrivoZoWebServiceClient, string)> ConnectAndAccept(PhoneProcess viewer, string remoteId)
    {
        string viewerId = viewer.StartAndReadId();
        var remote = InProcess.ClientAs(remoteId, _host.Url);
        viewer.WaitForScreen("button Connect To");
        viewer.Send("type Remote BrivoZo ID " + BrivoZo_Utils.SeparateIn4Digits(remoteId));
        viewer.Send("tap Connect To");
        Assert.Contains("seconds remaining", viewer.WaitForScreen("== WaitForAcceptance"));

        // The remote must see the viewer's ID as a screen sharing request before it accepts.
        var request = await remote.AnyRequests();
        Assert.Equal((BrivoZoWebServiceClient.RequestType.ScreenSharing, viewerId), (request.Type, request.RequesterID));
        await remote.AcceptTheConnection(viewerId);
        return (remote, viewerId);
    }

    [Fact]
    public async Task ConnectToOpensMirrorOnceTheRemoteAccepts()
    {
        string remoteId = InProcess.OtherId("111122223333444");
        using var viewer = new PhoneProcess("Viewer5", _host.Url);
        var (remote, _) = await ConnectAndAccept(viewer, remoteId);
        using var _remote = remote;

        viewer.WaitForScreen("== Mirror", 20);
        viewer.Send("back");
        // After Mirror, the remote ID is listed on the Connect page.
        Assert.Contains("item " + BrivoZo_Utils.SeparateIn4Digits(remoteId), viewer.WaitForScreen("== ConnectPage"));
    }

    [Fact]
    public async Task MirrorShowsTheRemoteScreenZoomsAndSendsTaps()
    {
        string remoteId = InProcess.OtherId("555566667777888");
        using var viewer = new PhoneProcess("Viewer6", _host.Url);
        var (remote, viewerId) = await ConnectAndAccept(viewer, remoteId);
        using var _remote = remote;
        var frame = new MemoryStream();
        // Encodes a 32 by 64 JPEG of zeroed pixels at quality 80 as the frame.
        new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[32 * 64 * 4], 32, 64, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, frame, 80);
        Assert.True(await remote.SendScreen(remoteId, frame.ToArray()));

        viewer.WaitForScreen("webview frames 1", 20);
        // The viewer stores the frame's bytes unchanged.
        Assert.Equal(frame.ToArray(), File.ReadAllBytes(Path.Combine(viewer.Data, "remote-screen.jpg")));

        viewer.Send("pinch 2");
        viewer.Send("pan 100 40");
        Assert.EndsWith("scale 2 at 100,40", viewer.Screen().Split('\n').First(l => l.Contains("webview")));

        viewer.Send("double-tap 180 200");
        viewer.WaitForScreen("Dbl: X=");
        string events = await remote.ReadNextEvents();
        // Splitting on ||| gives four parts, and the text includes event 1005.
        Assert.Equal(4, events.Split("|||").Length);
        Assert.Contains("qsEventID=1005", events);

        viewer.Send("back");
        viewer.WaitForScreen("== ConnectPage");
        // Sets the shared static AppShell.HD_ID to the viewer's ID before checking the connection.
        AppShell.HD_ID = viewerId;
        // Polls up to 50 times at 100 ms, five seconds in all, for the acceptance to end after the
        // viewer has left Mirror.
        for (int i = 0; i < 50 && await remote.IsConnectionAccepted(remoteId); i++)
            await Task.Delay(100);
        Assert.False(await remote.IsConnectionAccepted(remoteId));
    }
}
