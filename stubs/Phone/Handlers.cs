// Stand-in for the phone's platform: the few MAUI handlers the app needs where plain net10.0
// has none (window, pages, Entry with an Android view, WebView showing the remote screen).
using Microsoft.Maui.Handlers;
using StbImageSharp;

namespace BrivoZo.Phone;

sealed class PhoneWindowHandler : ElementHandler<IWindow, object>
{
    public PhoneWindowHandler() : base(new PropertyMapper<IWindow, PhoneWindowHandler>()) { }
    protected override object CreatePlatformElement() => new();
}

class PhoneViewHandler : ViewHandler<IView, object>
{
    public PhoneViewHandler() : base(new PropertyMapper<IView, PhoneViewHandler>()) { }
    protected PhoneViewHandler(CommandMapper commands) : base(new PropertyMapper<IView, PhoneViewHandler>(), commands) { }
    protected override object CreatePlatformView() => new();
}

/// <summary>
/// An Entry drawn by an Android view, so the app can hide the soft keyboard through it.
/// </summary>
sealed class PhoneEntryHandler : ViewHandler<IView, Android.Views.View>
{
    public PhoneEntryHandler() : base(new PropertyMapper<IView, PhoneEntryHandler>()) { }
    protected override Android.Views.View CreatePlatformView() => new(Android.App.Application.Context);
}

/// <summary>
/// A WebView that runs the two scripts the Mirror page sends: an image source set from a data
/// URI is saved to remote-screen.jpg; the size script answers that picture's size.
/// </summary>
sealed class PhoneWebViewHandler : PhoneViewHandler
{
    const string DATA_URI = "base64,";

    public static string ImagePath;
    public static int FramesShown;

    public PhoneWebViewHandler() : base(new CommandMapper<IWebView, PhoneWebViewHandler>
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, view, arg) => Evaluate((EvaluateJavaScriptAsyncRequest)arg)
    })
    { }

    static void Evaluate(EvaluateJavaScriptAsyncRequest request)
    {
        string script = request.Script;
        int start = script.IndexOf(DATA_URI, StringComparison.Ordinal);
        if (start >= 0)
        {
            start += DATA_URI.Length;
            File.WriteAllBytes(ImagePath, Convert.FromBase64String(script.Substring(start, script.IndexOf('\'', start) - start)));
            FramesShown++;
            request.SetResult("null");
        }
        else if (script.Contains("naturalWidth") && File.Exists(ImagePath))
        {
            using var stream = File.OpenRead(ImagePath);
            var info = ImageInfo.FromStream(stream);
            request.SetResult(info == null ? "0,0" : $"{info.Value.Width},{info.Value.Height}");
        }
        else
        {
            request.SetResult("null");
        }
    }
}

/// <summary>
/// Android's named font sizes, in device-independent units.
/// </summary>
sealed class PhoneFontNamedSizeService : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        _ => 16
    };
}
