/*
 * Turns batches of remote input events from the web service into pipe-delimited mouse and keyboard
 * commands, and captures and uploads screenshots while screen sharing runs. AddManyEventsToTheList
 * splits the batch, reads each item's fields through GetValueFrom_QueryStringLike_Strings and
 * formats them with FormatTheEvent_Mouse or FormatTheEvent_Keyboard. SharingScreenAsync shares the
 * static SharingScreenLoop_HasStarted flag with ShowOrHideControls and the stop button: while it
 * is set, the connection controls stay hidden. The remaining handlers manage keyboard focus, error
 * display and the trusted-ID lookup.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static Microsoft.Maui.ApplicationModel.Permissions;
namespace BrivoZo;
public partial class ConnectPage : ContentPage
{
    private async Task CheckIfItsNeededToRemindTheUserAboutTheAccessibilitySettings()
    {
        // The reminder appears at most once per 60 seconds, and the timestamp is set only after
        // the alert is dismissed.
        if ((int)(DateTime.Now - LastTime_MessagedAboutAccessibilitySettings).TotalSeconds > 60)
        {
            await Shell.Current.CurrentPage.DisplayAlertAsync(AppShell.AppTitle,
                "Your supported wants to Tap on your screen, but the service of OFF." + Environment.NewLine
                + "You need to turn it on from here:" + Environment.NewLine
                + "Settings -> Accessibility -> Instlled Service -> BrivoZo -> ON", "OK");
            LastTime_MessagedAboutAccessibilitySettings = DateTime.Now;
        }
    }
    /// <summary>
    /// Returns the number of split items, including items that yielded no command, while
    /// whole_events gets one command plus EVENTS_SEPARATOR for each item that parsed.
    /// </summary>
    public static int AddManyEventsToTheList(string ManyEvents, out string whole_events)
    {
        whole_events = "";
        int number_of_events = 0;
        try
        {
            // Swapping the web-service separator for a single '¶' lets a one-character Split cut
            // the batch into items.
            ManyEvents = ManyEvents.Replace(LINES_SEPARATOR_AT_WEB_SERVICE, '¶'.ToString());
            string[] ManyEvents_Item = ManyEvents.Split('¶');
            if (ManyEvents_Item != null && ManyEvents_Item.Length > 0)
            {
                //Each item is a querystring-like text, e.g.:
//qsEventID=101&qsKeyCode=65|||qsEventID=101&qsKeyCode=66|||qsEventID=102&qsMsX=382.5&qsMsY=857.5&qsMsDelta=0|||qsEventID=102&qsMsX=316.5&qsMsY=904.5&qsMsDelta=0 
//then it needs to remove the qsEventID,etc keywords
//then it needs to let the main side know that it should act accordingly
                number_of_events = ManyEvents_Item.Length;
                for (int i = 0; i < ManyEvents_Item.Length; i++)
                {
                    string ManyEvents_Item_Text = ManyEvents_Item[i];
                    string command = "";
                    if (command.Length <= 0) //then check for a mouse event
                    {
                        // A missing field comes back as "", which makes Convert throw, so a
                        // keyboard item fails here and falls through to the keyboard branch.
                        try
                        {
//ManyEvents_Item_Text =
//qsEventID=102&qsMsX=382.5&qsMsY=857.5&qsMsDelta=0
                            int the_event = Convert.ToInt32(GetValueFrom_QueryStringLike_Strings(ManyEvents_Item_Text, "qsEventID"));
                            // Invariant culture keeps "382.5" a decimal value whatever the device
                            // locale is.
                            double x_pos = Convert.ToDouble(GetValueFrom_QueryStringLike_Strings(ManyEvents_Item_Text, "qsMsX"), CultureInfo.InvariantCulture);
                            double y_pos = Convert.ToDouble(GetValueFrom_QueryStringLike_Strings(ManyEvents_Item_Text, "qsMsY"), CultureInfo.InvariantCulture);
                            int delta = Convert.ToInt32(GetValueFrom_QueryStringLike_Strings(ManyEvents_Item_Text, "qsMsDelta"));
                            // VALUE_NOT_FOUND is returned only when parsing itself throws, and the
                            // coordinates are compared after truncation to int.
                            if (the_event != VALUE_NOT_FOUND
                                && (int)x_pos != VALUE_NOT_FOUND
                                && (int)y_pos != VALUE_NOT_FOUND
                                && delta != VALUE_NOT_FOUND)
                            {
                                command = ConnectPage.FormatTheEvent_Mouse(the_event, x_pos, y_pos, delta);
                            }
                        }
                        catch (Exception ex)
                        {
                            ;
                        }
                    }
                    // Reached only when the mouse parse left command empty, e.g.
                    // "qsEventID=101&qsKeyCode=65" becomes "101|65".
                    if (command.Length <= 0) //then check for a kypr event
                    {
                        try
                        {
//ManyEvents_Item_Text =
//qsEventID=101&qsKeyCode=65,etc
                            int the_event = Convert.ToInt32(GetValueFrom_QueryStringLike_Strings(ManyEvents_Item_Text, "qsEventID"));
                            int KeyCode = Convert.ToInt32(GetValueFrom_QueryStringLike_Strings(ManyEvents_Item_Text, "qsKeyCode"));
                            if (the_event != VALUE_NOT_FOUND
                                && KeyCode != VALUE_NOT_FOUND)
                            {
                                command = ConnectPage.FormatTheEvent_Keyboard(the_event, KeyCode);
                            }
                        }
                        catch (Exception ex)
                        {
                            ;
                        }
                    }
                    if (command.Length > 0)
                    {
                        whole_events = whole_events + command + EVENTS_SEPARATOR;
                    }
                }
                
            }
        }
        catch (Exception ex)
        {
            ;
        }
        return number_of_events;
    }
    /// <summary>
    /// Same parsing as AddManyEventsToTheList, dropping the item count.
    /// </summary>
    static string ConvertFromQueryStringLikeToPipedCommands(string ManyEvents)
    {
        string whole_events = "";
        AddManyEventsToTheList(ManyEvents,out whole_events);
        return whole_events;
    }
    /// <summary>
    /// ParseQueryString URL-decodes values, and a key that appears twice yields its values joined
    /// by a comma, which later fails numeric conversion. A missing key gives "".
    /// </summary>
    public static string GetValueFrom_QueryStringLike_Strings(string queryString, string key)
    {
        try
        {
            System.Collections.Specialized.NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(queryString);
            if (queryParams[key] != null)
            {
                return queryParams[key];
            }
        }
        catch (Exception ex)
        {
            return VALUE_NOT_FOUND.ToString();
        }
        return "";
    }
    public static string FormatTheEvent_Mouse(int the_event,double x_pos,double y_pos, int delta)
    {
        // For example (102, 382.5, 857.5, 0) gives "102|382.5|857.5|0". Invariant culture keeps
        // '.' from clashing with the separators.
        return the_event.ToString() + "|" + x_pos.ToString(CultureInfo.InvariantCulture) + "|" + y_pos.ToString(CultureInfo.InvariantCulture) + "|" + delta.ToString();
    }
    public static string FormatTheEvent_Keyboard(int the_event, int KeyCode)
    {
        return the_event.ToString() + "|" + KeyCode.ToString();
    }
    private void StopSharingScreenLoop()
    {
        // Only requests cancellation of the loop's token. The caller clears
        // SharingScreenLoop_HasStarted itself.
        _screenshotCts?.Cancel();
    }
    private async Task SharingScreenAsync()
    {
        // The flag is checked and set before the first await, so a call that arrives while a
        // capture or upload is still pending returns at once instead of overlapping.
        if (SharingScreenAsync_HasStarted == true)
        {
            return;
        }
        SharingScreenAsync_HasStarted = true;
        try
        {
            // Counts attempts, so the shown number rises even when the capture returns null.
            times_SharingScreen++;
            var screenshot = await CaptureScreenHelper.CaptureNow(this.CapturingIsFromSecondaryMonitor);
            if (screenshot != null)
            {
                lblExtraInfo.Text = times_SharingScreen.ToString() + ") sent = " + ConvertSizeToText(screenshot.Length);
                await this.web_service_client.SendScreen(AppShell.HD_ID, screenshot);
                // The tick is appended only after SendScreen completes, so a label without it
                // means the upload is still pending or threw.
                lblExtraInfo.Text += "√";
            }
            else
            {
                lblExtraInfo.Text = times_SharingScreen.ToString() + ") sent = null";
            }
        }
        finally
        {
            // The flag is cleared once the capture and send end, even by an exception, so the
            // next call can capture again.
            SharingScreenAsync_HasStarted = false;
        }
    }
    /// <summary>
    /// Units are powers of 1024, and each step rounds to more decimals. For example 500 gives
    /// "500B", 1536 gives "2KB" (1.5 rounds to even), and 5242880 gives "5MB". Sizes of 1 TB or
    /// more are returned as a bare number.
    /// </summary>
    private string ConvertSizeToText(double size)
    {
        double oneKB = 1024;
        double oneMB = oneKB * oneKB;
        double oneGB = oneMB * oneKB;
        double oneTB = oneGB * oneKB;
        if (size < oneKB)
        {
            return size + "B";
        }
        else if (size < oneMB)
        {
            return Math.Round(size / oneKB, 0) + "KB";
        }
        else if (size < oneGB)
        {
            return Math.Round(size / oneMB, 2) + "MB";
        }
        else if (size < oneTB)
        {
            return Math.Round(size / oneGB, 3) + "GB";
        }
        else
        {
            return size.ToString();
        }
    }
    private void ShowOrHideControls(bool show, bool show_lblRecentIDs)
    {
        // While sharing runs, the connection controls are forced hidden whatever the caller asked.
        if (ConnectPage.SharingScreenLoop_HasStarted == true
            &&
            show == true)
        {
            show = false;
        }
        TxtRemoteID.IsVisible=BtnConnectTo.IsVisible= ListRecentIDs.IsVisible= ListTrustedIDs.IsVisible =lblTrustedIDs.IsVisible = BtnAddToTrusted.IsVisible = BtnRemoveFromTrusted.IsVisible = show;
        // File transfer stays hidden when an upgrade is required.
        BtnFileTransfer.IsVisible = show && !AppShell.AppMustBeUpgraded;
        // These two follow their own flag and are not forced hidden by the sharing state.
        lblRecentIDs.IsVisible = Border_OpenServiceHub.IsVisible = show_lblRecentIDs;
    }
    private void OnClick_ExpirationDate(object sender, EventArgs e)
    {
        // Clicking the expiration label replaces it with the full last error in red, and does so
        // only when there is one.
        if (this.LastFullError.Length > 0)
        {
            ConnectPage.SetPageControlTextSafely(LblExpiration, LastFullError);
            ConnectPage.SetPageControlColorSafely(LblExpiration, Colors.Red);
        }
    }

    private void OnUnfocuse_RemoteID(object sender, FocusEventArgs e)
    {
        var entry = sender as Entry;
        if (entry != null)
        {
            // Hides the soft keyboard through the Android native view behind the Entry.
            KeyboardHelper.HideKeyboard(entry.Handler?.PlatformView as Android.Views.View);
        }
    }

    private void OnSubmitClicked(object sender, EventArgs e)
    {
        // Removing focus fires OnUnfocuse_RemoteID, which hides the keyboard.
        TxtRemoteID.Unfocus();
    }

    private async void OnClick_BtnStopSendingScreen(object sender, EventArgs e)
    {
        StopSharingScreenLoop();
        // The flag must be cleared before ShowOrHideControls, or it would force the controls to
        // stay hidden.
        ConnectPage.SharingScreenLoop_HasStarted = false;
        ShowOrHideControls(true,true);
        lblRecentIDs.Text = lblRecentIDs_Text;
        BtnStopSendingScreen.IsVisible = false;
    }
    private bool IsIDExistingInTrustedIDs(string idToCheck)
    {
        // Get the list of items from the CollectionView's ItemsSource
        if (!(ListTrustedIDs.ItemsSource is IEnumerable<LorbeniaIdEntry> entries))
        {
            return false; // No items to check
        }

        // Check if any entry's Id matches the provided ID
        foreach (var entry in entries)
        {
            // Null entries are skipped, and IDs match ordinally ignoring case, so "abc" matches
            // "ABC".
            if (entry != null && string.Equals(entry.Id, idToCheck, StringComparison.OrdinalIgnoreCase))
            {
                return true; // ID found
            }
        }

        return false; // ID not found
    }
} 
