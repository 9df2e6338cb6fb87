/*
 * Pressing Start replaces the window's root page with a new AppShell.
 */
namespace BrivoZo;

public partial class WelcomePage : ContentPage
{
    public WelcomePage()
    {
        InitializeComponent();
    }

    private void OnClick_Start(object sender, EventArgs e)
    {
        Window.Page = new AppShell();
    }
}
