// Stand-in for the phone: what the screen shows and what the user does to it.
using System.Reflection;
using Microsoft.Maui.Controls.Internals;
using BrivoZo.Platforms.Android;

namespace BrivoZo.Phone;

sealed partial class Phone
{
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);

    public async Task Run(string line)
    {
        var words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "show": break;
            case "wait": await Task.Delay(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture))); break;
            case "yes": case "no": case "ok": await AnswerLater(words[0]); break;
            case "accessibility": await _ui.Invoke(() => { Android.StandIn.Device.SetAccessibilityService(_tapService, rest == "on"); return Task.CompletedTask; }); break;
            default: await _ui.Invoke(() => Act(words[0], rest)); break;
        }
    }

    /// <summary>
    /// A yes or no typed before its question: it answers the next question asked.
    /// </summary>
    async Task AnswerLater(string answer)
    {
        for (int i = 0; i < 100 && !TryAnswer(answer); i++)
            await Task.Delay(100);
    }

    async Task Act(string command, string rest)
    {
        var page = CurrentPage();
        Realize(page);
        var views = Visible(page).ToList();
        switch (command)
        {
            case "tap": await Tap(page, views, rest); break;
            case "type": Type(views, rest); break;
            case "swipe":
                var direction = rest == "left" ? SwipeDirection.Left : SwipeDirection.Right;
                var (swiped, swipe) = Recognizers<SwipeGestureRecognizer>(views).First(r => r.Item2.Direction == direction);
                swipe.SendSwiped(swiped, direction);
                break;
            case "tap-at":
            case "double-tap":
                var at = Point(rest);
                int taps = command == "tap-at" ? 1 : 2;
                var (tapped, tap) = Recognizers<TapGestureRecognizer>(views).First(r => r.Item2.NumberOfTapsRequired == taps);
                SendTapped.Invoke(tap, new object[] { tapped, (Func<IElement, Point?>)(_ => at) });
                break;
            case "pan":
                var by = Point(rest);
                var (panned, pan) = Recognizers<PanGestureRecognizer>(views).First();
                IPanGestureController panner = pan;
                panner.SendPanStarted(panned, 1);
                panner.SendPan(panned, by.X, by.Y, 1);
                panner.SendPanCompleted(panned, 1);
                break;
            case "pinch":
                var (pinched, pinch) = Recognizers<PinchGestureRecognizer>(views).First();
                IPinchGestureController pincher = pinch;
                var center = new Point(0.5, 0.5);
                pincher.SendPinchStarted(pinched, center);
                pincher.SendPinch(pinched, double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture), center);
                pincher.SendPinchEnded(pinched);
                break;
            case "back":
                if (!page.SendBackButtonPressed() && page.Navigation.NavigationStack.Count > 1)
                    await page.Navigation.PopAsync();
                break;
            default:
                Console.WriteLine("[phone] unknown command " + command);
                break;
        }
    }

    static Point Point(string text)
    {
        var xy = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return new Point(xy[0], xy[1]);
    }

    async Task Tap(Page page, List<View> views, string text)
    {
        if (_window.Page is Shell shell && shell.FlyoutIsPresented)
        {
            var item = shell.Items.FirstOrDefault(i => i.Title == text);
            shell.FlyoutIsPresented = false;
            if (item != null)
            {
                await shell.GoToAsync("//" + item.Route);
                return;
            }
        }

        var button = views.OfType<Button>().FirstOrDefault(b => b.Text == text);
        if (button != null)
        {
            if (button.IsEnabled)
                button.SendClicked();
            else
                Console.WriteLine("[phone] " + text + " is disabled");
            return;
        }

        foreach (var list in views.OfType<ItemsView>())
        {
            foreach (var item in list.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var content = ItemContent(list, item);
                if (Texts(content).Contains(text))
                {
                    if (list.IsEnabled)
                        SendTapped.Invoke(content.GestureRecognizers.OfType<TapGestureRecognizer>().First(), new object[] { content, null });
                    else
                        Console.WriteLine("[phone] the list is busy");
                    return;
                }
            }
        }

        var label = views.OfType<Label>().FirstOrDefault(l => l.Text == text)
            ?? throw new InvalidOperationException("nothing shows " + text);
        for (Element element = label; element != null; element = element.Parent)
        {
            var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                SendTapped.Invoke(tap, new object[] { element, null });
                return;
            }
        }
        throw new InvalidOperationException(text + " does nothing when tapped");
    }

    static void Type(List<View> views, string rest)
    {
        foreach (var picker in views.OfType<Picker>())
        {
            if (rest.StartsWith(picker.Title + " "))
            {
                picker.SelectedItem = rest.Substring(picker.Title.Length + 1);
                return;
            }
        }
        var entry = views.OfType<Entry>().First(e => rest.StartsWith(e.Placeholder + " ") || rest.StartsWith(e.Text + " "));
        string name = rest.StartsWith(entry.Placeholder + " ") ? entry.Placeholder : entry.Text;
        ((IView)entry).IsFocused = true;
        entry.Text = rest.Substring(name.Length + 1);
        ((IView)entry).IsFocused = false;
    }

    static IEnumerable<(View, T)> Recognizers<T>(List<View> views) where T : IGestureRecognizer =>
        views.SelectMany(v => v.GestureRecognizers.OfType<T>().Select(r => (v, r)));

    static View ItemContent(ItemsView list, object item)
    {
        var content = (View)list.ItemTemplate.CreateContent();
        content.BindingContext = item;
        return content;
    }

    static IEnumerable<string> Texts(View view) => Visible(view).OfType<Label>().Select(l => l.Text);

    /// <summary>
    /// The visible views of the page, in the order they are laid out.
    /// </summary>
    static IEnumerable<View> Visible(Element element)
    {
        if (element is VisualElement visual && !visual.IsVisible)
            yield break;
        if (element is View view)
            yield return view;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var descendant in Visible(child))
                yield return descendant;
    }

    /// <summary>
    /// Prints what the screen shows now.
    /// </summary>
    public void Show()
    {
        var page = CurrentPage();
        var lines = new List<string> { $"== {page.GetType().Name} \"{page.Title}\"" };
        if (_window.Page is Shell shell && shell.FlyoutIsPresented)
            lines.Add("  flyout " + string.Join(", ", shell.Items.Select(i => i.Title)));
        foreach (var view in Visible(page))
        {
            switch (view)
            {
                case Button button:
                    lines.Add("  button " + button.Text + (button.IsEnabled ? "" : " (disabled)"));
                    break;
                case Label label when !string.IsNullOrEmpty(label.Text):
                    lines.Add("  text " + label.Text.Replace("\n", " / ").Replace("\r", ""));
                    break;
                case Entry entry:
                    lines.Add($"  entry [{entry.Placeholder}] {entry.Text}" + (entry.IsEnabled ? "" : " (disabled)"));
                    break;
                case Picker picker:
                    lines.Add($"  picker [{picker.Title}] {picker.SelectedItem} of {string.Join(", ", picker.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())}");
                    break;
                case Image image when image.Source is FileImageSource file:
                    lines.Add("  image " + file.File);
                    break;
                case WebView web:
                    lines.Add($"  webview frames {PhoneWebViewHandler.FramesShown} scale {web.Scale:0.##} at {web.TranslationX:0.#},{web.TranslationY:0.#}");
                    break;
                case ItemsView list:
                    foreach (var item in list.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
                        lines.Add("  item " + string.Join(" ", Texts(ItemContent(list, item))));
                    break;
            }
        }
        lines.Add("== end");
        Console.WriteLine(string.Join(Environment.NewLine, lines));
    }
}
