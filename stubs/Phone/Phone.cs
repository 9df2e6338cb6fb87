// Stand-in for the phone: the app's window, what the screen shows (the show command) and what
// the user does to it (the other commands).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using BrivoZo.Platforms.Android;

namespace BrivoZo.Phone;

sealed partial class Phone
{
    const double WIDTH = 360, HEIGHT = 800;

    readonly UiThread _ui;
    readonly TapService _tapService = new();
    IMauiContext _context;
    Window _window;
    TaskCompletionSource<bool> _prompt;

    public Phone(UiThread ui, string data)
    {
        _ui = ui;
        PhoneWebViewHandler.ImagePath = Path.Combine(data, "remote-screen.jpg");
    }

    public Task Start()
    {
        DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, PhoneFontNamedSizeService>();
        var app = MauiProgram.CreateMauiApp();
        var services = new ServiceCollection()
            .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert",
                (_, _) => (page, alert) => Alert(alert))
            .BuildServiceProvider();
        _context = new MauiContext(services);
        Android.StandIn.Device.Ask = question => Ask("[consent] " + question + " (yes/no)");

        var application = (IApplication)app.Services.GetRequiredService<IApplication>();
        _window = (Window)application.CreateWindow(new ActivationState(_context));
        AttachHandler(_window, new PhoneWindowHandler());
        _window.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Window.Page))
                ShowPage(_window.Page);
        };
        _window.DescendantAdded += (s, e) => AttachHandlers(e.Element);
        ShowPage(_window.Page);
        Show();
        return Task.CompletedTask;
    }

    void AttachHandler(Element element, IElementHandler handler)
    {
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    void AttachHandlers(Element element)
    {
        if (element.Handler == null)
        {
            if (element is Entry)
                AttachHandler(element, new PhoneEntryHandler());
            else if (element is WebView)
                AttachHandler(element, new PhoneWebViewHandler());
            else if (element is Page)
                AttachHandler(element, new PhoneViewHandler());
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            AttachHandlers(child);
    }

    /// <summary>
    /// A new root page: its handler, its Shell content made, its appearing sent.
    /// </summary>
    void ShowPage(Page page)
    {
        AttachHandlers(page);
        if (page is Shell shell)
            shell.Navigated += (s, e) => Realize(shell);
        Realize(page);
    }

    void Realize(Page root)
    {
        var page = CurrentPage(root);
        AttachHandlers(page);
        page.Measure(WIDTH, HEIGHT);
        page.Arrange(new Rect(0, 0, WIDTH, HEIGHT));
        ArrangeChildren(page);
    }

    /// <summary>
    /// What a layout's platform view does on a device: measures and arranges its children.
    /// </summary>
    static void ArrangeChildren(Element element)
    {
        if (element is ICrossPlatformLayout layout && element is VisualElement visual && visual.Width > 0)
        {
            layout.CrossPlatformMeasure(visual.Width, visual.Height);
            layout.CrossPlatformArrange(new Rect(0, 0, visual.Width, visual.Height));
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            ArrangeChildren(child);
    }

    Page CurrentPage(Page root = null)
    {
        root ??= _window.Page;
        if (root is Shell shell)
        {
            var content = shell.CurrentItem?.CurrentItem?.CurrentItem;
            if (content == null)
                return shell;
            var page = ((IShellContentController)content).GetOrCreateContent();
            return shell.CurrentItem.CurrentItem.Stack.LastOrDefault() ?? page;
        }
        if (root is NavigationPage navigation)
            return navigation.CurrentPage;
        return root;
    }

    // ---------------------------------------------------------------------------
    // The user's answers
    // ---------------------------------------------------------------------------

    Task<bool> Alert(AlertArguments alert)
    {
        var answer = Ask($"[alert] {alert.Title}: {alert.Message.Replace(Environment.NewLine, " / ")} [{string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]");
        answer.ContinueWith(t => alert.SetResult(t.Result));
        return answer;
    }

    Task<bool> Ask(string question)
    {
        var prompt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _prompt = prompt;
        Console.WriteLine(question);
        return prompt.Task;
    }

    public bool TryAnswer(string line)
    {
        var prompt = Interlocked.Exchange(ref _prompt, null);
        if (prompt == null)
            return false;
        var answer = line.Trim().ToLowerInvariant();
        Console.WriteLine("[phone] answered " + answer);
        prompt.SetResult(answer is "yes" or "y" or "ok");
        return true;
    }
}
