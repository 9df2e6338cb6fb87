/*
 * Registers the colours the pages look up by key and starts the app on a welcome page inside a
 * navigation stack. Two static helpers push a new page of a given type or pop the top page, and
 * both act only while the main page is a NavigationPage.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using BrivoZo;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace BrivoZo;

public class App : Application
{
    public App()
    {
        // The colours ConnectPage.xaml names.
        Resources.Add("White", Colors.White);
        // Colours are added before MainPage is built, so the first page can resolve them by key.
        Resources.Add("Black", Colors.Black);
        Resources.Add("OffBlack", Color.FromArgb("#1F1F1F"));
        Resources.Add("SecondaryDarkText", Color.FromArgb("#9880E5"));
        // ØµÙØ­Ù‡ Ø§ØµÙ„ÛŒ Ø§ÙˆÙ„ÛŒÙ‡ Ø§Ù¾ Ø´Ù…Ø§
        MainPage = new NavigationPage(new WelcomePage());
    }

    // Ù…ØªØ¯ Ø§Ø³ØªØ§ØªÛŒÚ© Ú©Ù‡ Ù‚Ø¨Ù„Ø§Ù‹ Ø¯Ø§Ø´ØªÛŒØ¯
    public static async Task PushAsync<TPage>() where TPage : Page, new()
    {
        // Each call creates a fresh page instance. Any other main page gets an alert instead.
        if (Current.MainPage is NavigationPage np)
            await np.PushAsync(new TPage());
        else
        {
            await Current.MainPage.DisplayAlert(
                "Ù†Ø§ÙˆØ¨Ø±ÛŒ Ø¨Ø§ Ø®Ø·Ø§ Ù…ÙˆØ§Ø¬Ù‡ Ø´Ø¯", 
                "ØµÙØ­Ù‡ Ø§ØµÙ„ÛŒ Ø§Ù¾ Ø¯Ø± Ù†Ø§ÙˆØ¨Ø±ÛŒ Ø¢Ù…Ø§Ø¯Ù‡ Ù†ÛŒØ³Øª", 
                "Ø¨Ø§Ø´Ù‡");
        }
    }

    // Ù…ØªØ¯ Ø§Ø³ØªÙØ§Ø¯Ù‡ Ø´Ø¯Ù‡ Ø¯Ø± MainPage Ø¨Ø±Ø§ÛŒ Ù¾ÛŒÙ¾ ØµÙØ­Ù‡
    public static async Task PopAsync()
    {
        // With no navigation stack, this returns silently without an alert.
        if (Current.MainPage is NavigationPage np)
            await np.PopAsync();
    }
}
