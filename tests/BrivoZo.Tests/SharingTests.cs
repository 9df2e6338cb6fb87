using StbImageSharp;
using StbImageWriteSharp;

namespace BrivoZo.Tests;

/// <summary>
/// A registered phone shares its screen and replays the viewer's taps and keys.
/// </summary>
public class SharingTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public SharingTests(ServiceHost host) { _host = host; }

    /// <summary>
    /// A picture whose top half is red and bottom half blue, as the sharer's screen.
    /// </summary>
    static string ScreenPicture()
    {
        const int w = 72, h = 160;
        var rgba = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            bool top = i / w < h / 2;
            rgba[i * 4] = (byte)(top ? 255 : 0);
            rgba[i * 4 + 2] = (byte)(top ? 0 : 255);
            rgba[i * 4 + 3] = 255;
        }
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "screen.png");
        using var file = File.Create(path);
        new ImageWriter().WritePng(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
        return path;
    }

    /// <summary>
    /// The viewer asks, the registered sharer accepts and allows the capture; the viewer's Mirror
    /// opens.
    /// </summary>
    void Share(PhoneProcess sharer, PhoneProcess viewer)
    {
        string sharerId = sharer.StartAndReadId();
        viewer.StartAndReadId();
        _host.Service.Register(sharerId, DateTime.Today.AddDays(30));
        sharer.WaitForScreen("(30 days)", 20);
        viewer.WaitForScreen("button Connect To");

        viewer.Send("type Remote BrivoZo ID " + sharerId);
        viewer.Send("tap Connect To");
        sharer.WaitFor("[alert] BrivoZo: Do you accept", 20);
        sharer.Send("yes");
        sharer.WaitFor("[consent]");
        sharer.Send("yes");
        viewer.WaitForScreen("== Mirror", 20);
    }

    [Fact]
    public void ViewerSeesTheSharersScreen()
    {
        using var sharer = new PhoneProcess("Sharer7", _host.Url, null, null, "--screen", ScreenPicture());
        using var viewer = new PhoneProcess("Viewer7", _host.Url);
        Share(sharer, viewer);
        sharer.WaitFor("[device] notification: Screen Sharing Active");
        Assert.Contains("button Stop Sharing Screen", sharer.WaitForScreen("You are"));

        viewer.WaitForScreen("webview frames 1");
        var frame = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(viewer.Data, "remote-screen.jpg")), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((720, 1600), (frame.Width, frame.Height));
        byte[] Pixel(int x, int y) => frame.Data.Skip((y * frame.Width + x) * 4).Take(3).ToArray();
        Assert.True(Pixel(360, 400)[0] > 200 && Pixel(360, 400)[2] < 60);
        Assert.True(Pixel(360, 1200)[2] > 200 && Pixel(360, 1200)[0] < 60);
    }

    /// <summary>
    /// The sharer writes decimals with a comma; the events' fractional places still land.
    /// </summary>
    [Fact]
    public void ViewersTapAndEscapeKeyWorkTheSharersPhone()
    {
        using var sharer = new PhoneProcess("Sharer8", _host.Url, locale: "de_DE.UTF-8");
        using var viewer = new PhoneProcess("Viewer8", _host.Url);
        Share(sharer, viewer);
        sharer.Send("accessibility on");

        viewer.Send("tap-at 180 200");
        sharer.WaitFor("[device] tap at 360,400", 10);
        viewer.Send("tap-at 181 201");
        sharer.WaitFor("[device] tap at 362,402", 10);
        viewer.Send("tap Esc");
        sharer.WaitFor("[device] global action Back", 10);
    }
}
