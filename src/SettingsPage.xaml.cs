/*
 * Shows the settings bound to a new SettingsViewModel; swiping right returns to the main page
 * route without animation.
 */
namespace BrivoZo;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
        BindingContext = new SettingsViewModel();
    }

    async void OnSwipedRight(object sender, SwipedEventArgs e)
    {
        await Shell.Current.GoToAsync("//rt_MainPage", false);
    }
}
