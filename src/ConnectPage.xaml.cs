using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection.Metadata;
using static BrivoZo.BrivoZoWebServiceClient;
using Microsoft.Maui.Graphics;
using Colors = Microsoft.Maui.Graphics.Colors;
using System.Threading;


namespace BrivoZo;


public partial class ConnectPage : ContentPage
{
	// ---------------------------------------------------------------------------
	// Constants
	// ---------------------------------------------------------------------------

	private const int SECONDS_TO_CHECK_INTERNET_CONNECTIVITY = 10;
    private const int SECONDS_TO_TIMEOUT_OF_INTERNET_CHECKING_HOST = 5;
    private const int MILI_SECONDS_TO_CAPTURE_SCREEN = 100;   // 100 for high quality
    private const int MILI_SECONDS_TO_READ_BACK_EVENTS = 1000;// 100 for high quality

    private const string LINES_SEPARATOR_AT_WEB_SERVICE = "|||";
    public const string EVENTS_SEPARATOR = "|||";
    public const int VALUE_NOT_FOUND = -100001;


    // ---------------------------------------------------------------------------
    // Connectivity / Service State
    // Tracks whether the app is connected to the BrivoZo web server,
    // whether this device's ID is registered/expired, and related UI state.
    // ---------------------------------------------------------------------------

    private bool IsConnectedToServer = false;
    private bool BrivoZoIDIsRegistered = false;
    private bool BrivoZoIDIsExpired = false;
    private bool btnConnect_Enabled_Set = false;

    private bool isConnectedToInternet = false;

    private bool CapturingIsFromSecondaryMonitor = false;

    private bool KeyIsDown_Ctrl = false;
    private bool KeyIsDown_Alt = false;
    private bool KeyIsDown_Shift = false;

    // ---------------------------------------------------------------------------
    // Image Sources (Status Lights)
    // Pre-loaded traffic-light images used to show internet/service status (red/green/gray/orange)
    // via the ImgInternetStatus and ImgServiceStatus image controls.
    // ---------------------------------------------------------------------------

    // Cached image sources – avoids repeated allocations on the UI thread.
    private readonly ImageSource _grayLight;
    private readonly ImageSource _greenLight;
    private readonly ImageSource _redLight;
    private readonly ImageSource _orangeLight;

    // ---------------------------------------------------------------------------
    // Constant String Values
    // ---------------------------------------------------------------------------

    private bool _isInternetCheckingTimerRunning = false;
    private const string CONNECTING_TO_SERVER = "Connecting to Server...";
    private const string NOT_CONNECTED_TO_INTERNET = "No Internet Connections!";
    private const string ERROR_CONTACTING_SERVER = "Error contacting server: ";

    // ---------------------------------------------------------------------------
    // Long Press / Double Tap Detection
    // Tracks last-tap timestamp and target item to distinguish double-taps on Recent/Trusted IDs lists.
    // ---------------------------------------------------------------------------

    private bool _isDoubleTap = false;
    private DateTime _lastTapTime = DateTime.MinValue;
    private LorbeniaIdEntry _lastTappedItem = new LorbeniaIdEntry();


    // ---------------------------------------------------------------------------
    // Heartbeat Loop
    // Background loop that periodically calls the server (SayImOnline) to update online status
    // and fetch connection requests.
    // ---------------------------------------------------------------------------

    private int SECONDS_TO_SAY_IM_ONLINE_OR_CHECK_FOR_REQUESTS = 5;

    private BrivoZoWebServiceClient web_service_client = new BrivoZoWebServiceClient();
    private readonly SettingsViewModel settingsVm;

    private bool RemoveAnyScreenDataOnServer = true;

    // On some devices, heart beat was being called multiple times in software
    bool _heartBeatLoopHasStarted;
    CancellationTokenSource _heartbeatCts = new();

    private int heart_beats = 0;
    private int Last_ConnectionSpeed = 0;

    private string LastFullError = "";

    private Microsoft.Maui.Devices.DevicePlatform DeviceInfo_Platform = DeviceInfo.Platform;

    // arRequesterIDs – request keys (request type + requester ID) already accepted
    public ArrayList arRequesterIDs = new ArrayList();

    CancellationTokenSource _screenshotCts = new();

    private int times_SharingScreen;

    private BrivoZoIDAnimator animator = new BrivoZoIDAnimator();

    private DateTime LastTime_MessagedAboutAccessibilitySettings = DateTime.Now;

    // ---------------------------------------------------------------------------
    // Recent / Trusted ID Lists
    // ---------------------------------------------------------------------------

    string lblRecentIDs_Text = "";

    // ---------------------------------------------------------------------------
    // Stopwatch & Timing
    // ---------------------------------------------------------------------------

    private Stopwatch stp_ConnectPage = new Stopwatch();

    // ---------------------------------------------------------------------------
    // Constructor / Initialization
    // Sets up the device ID, status lights, binding context (SettingsViewModel),
    // and shows the local BrivoZo ID.
    // ---------------------------------------------------------------------------

    public ConnectPage()
	{
		InitializeComponent();

        // Devices with an OS major version below 7 poll every 20 s instead of 5 s. This must be
        // set before the heartbeat's PeriodicTimer is created, because the period is fixed at
        // construction.
        if(DeviceInfo.Version.Major < 7)
        {
            SECONDS_TO_SAY_IM_ONLINE_OR_CHECK_FOR_REQUESTS = 20;
        }
        
        // The ID is set first because the local ID box shows it in 4-digit groups straight away.
        AppShell.HD_ID = GetOrCreatePersistentId();

        string formatted_id = BrivoZo_Utils.SeparateIn4Digits(AppShell.HD_ID);
        txtLocalBrivoZoIdEntry.Text = formatted_id;

        // The XAML caption is kept so it can be restored after a sharing session overwrites
        // lblRecentIDs.Text.
        lblRecentIDs_Text = lblRecentIDs.Text;

        // Cache image sources for performance (creating new ImageSource objects repeatedly is expensive)
        _grayLight = ImageSource.FromFile("red_green_lights_gray.png");
        _greenLight = ImageSource.FromFile("red_green_lights_green.png");
        _redLight = ImageSource.FromFile("red_green_lights_red.png");
        _orangeLight = ImageSource.FromFile("red_green_lights_orange.png");

        // Initialize UI elements
        ImgInternetStatus.Source = _grayLight;
        
        SetPageControlTextSafely(LblExpiration, CONNECTING_TO_SERVER);
        
        ImgServiceStatus.Source = _grayLight;

        ShowOrHideControls(false, false);

        BtnAddToTrusted.IsEnabled = BtnRemoveFromTrusted.IsEnabled = false;

        stp_ConnectPage.Start();

        settingsVm = new SettingsViewModel();
        BindingContext = settingsVm;
    }

    // ---------------------------------------------------------------------------
    // Swipe & Navigation
    // Handlers for swipe-left/right gestures and Shell navigation between
    // ConnectPage (Main) and SettingsPage.
    // ---------------------------------------------------------------------------

    async void OnSwipedLeft(object sender, SwipedEventArgs e)
    {
        await Shell.Current.GoToAsync("//rt_SettingsPage", false);
    }
    async void OnSwipedRight(object sender, SwipedEventArgs e)
    {
        await Shell.Current.GoToAsync("//rt_MainPage", false);
    }

    private void HamburgerButton_Clicked(object? sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }


    // ---------------------------------------------------------------------------
    // Device ID Generation
    // Stable per-device numeric ID used as the BrivoZo ID.
    // Derived from DeviceInfo + MachineName, SHA-256 hashed, converted to 15 digits + parity digit.
    // Stored in Preferences under "BrivoZoID".
    // ---------------------------------------------------------------------------

    private string GetOrCreatePersistentId()
    {
        // The ID is regenerated from device properties on every start and overwrites the stored
        // "BrivoZoID". Preferences are written but not read here, so any change to
        // GenerateDeviceId changes the ID users see.
        string new_id = GenerateDeviceId();

        Preferences.Set("BrivoZoID", new_id);

        return new_id;
    }
    private string GenerateDeviceId()
	{
        // The fields are concatenated in a fixed order: model, machine name, manufacturer, name,
        // idiom, platform, type. Reordering or adding a field changes the hash and therefore the
        // device's ID.
        string text_id = "";

        if(DeviceInfo.Model != null)
        {
            text_id += RemoveExtraChars(DeviceInfo.Model);
        }
        if (Environment.MachineName != null)
        {
            text_id += RemoveExtraChars(Environment.MachineName);
        }

        
        if (DeviceInfo.Manufacturer != null)
        {
            text_id += RemoveExtraChars(DeviceInfo.Manufacturer);
        }

        if (DeviceInfo.Name != null)
        {
            text_id += RemoveExtraChars(DeviceInfo.Name);
        }

        text_id += RemoveExtraChars(DeviceInfo.Idiom.ToString());
        text_id += RemoveExtraChars(DeviceInfo.Platform.ToString());
        text_id += RemoveExtraChars(DeviceInfo.DeviceType.ToString());
        
        string deviceID = text_id;

        AppShell.AddToSystemLogs("Device ID = " + deviceID);

        return (Generate16DigitHash(deviceID));
    }

    private string RemoveExtraChars(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            // Braces and spaces are removed before hashing, so two values that differ only in
            // those characters give the same ID.
            text = text.Replace("{", "").Replace("}", "").Replace(" ", "");
        }
        return text;
    }

    private string Generate16DigitHash(string input)
    {
        using (var sha256 = SHA256.Create())
        {
            byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            string hex = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();

            string compressed  = CompressHashTo16Digits(hex);
            string two_letters = ConvertLettersToDigits(compressed);

            // Truncate to 15 digits so that adding the parity digit gives exactly 16.
            if (two_letters.Length > 15)
                two_letters = two_letters.Substring(0, 15);

            // The last digit comes from the first 15. Any change to the digit mapping above
            // changes both the ID and its parity.
            two_letters += BrivoZo_Utils.GetParityDigit(two_letters);

            return two_letters;
        }
    }
    private string ConvertLettersToDigits(string compressedId)
    {
        try
        {
            // Empty or null input gives a fixed all-zero ID. This branch is not reached from
            // Generate16DigitHash, which always passes 16 chars.
            if (string.IsNullOrEmpty(compressedId))
                return "0000000000000000";

            StringBuilder result = new StringBuilder();

            foreach (char c in compressedId)
            {
                try
                {
                    if (char.IsDigit(c))
                    {
                        result.Append(c);
                    }
                    else if (char.IsLetter(c))
                    {
                        // Letters map to 0..9 by alphabet position modulo
                        // SECONDS_TO_CHECK_INTERNET_CONNECTIVITY (10), so 'A' and 'K' both give 0
                        // and 'C' gives 2. Changing that constant changes every generated device
                        // ID.
                        int value1_to_10 = (char.ToUpper(c) - 'A') % SECONDS_TO_CHECK_INTERNET_CONNECTIVITY;
                        result.Append(value1_to_10);
                    }
                    else
                    {
                        result.Append(Math.Abs((int)c) % SECONDS_TO_CHECK_INTERNET_CONNECTIVITY);
                    }
                }
                catch
                {
                    result.Append('0');
                }
            }

            // The result is always exactly 16 digits: short results are padded with '0' and long
            // results are truncated.
            if (result.Length < 16)
                result.Append('0', 16 - result.Length);
            else if (result.Length > 16)
                return result.ToString().Substring(0, 16);

            return result.ToString();
        }
        catch (Exception ex)
        {
            AppShell.AddToSystemLogs($"Error in ConvertLettersToDigits: {ex}");
            return "0000000000000000";
        }
    }

    private string CompressHashTo16Digits(string hash)
    {
        // SHA-256 hex is 64 chars, so this branch only serves shorter inputs. They are padded with
        // '0' to 16 and upper-cased.
        if (hash.Length <= 16)
            return hash.PadRight(16, '0').ToUpper();

        // Start with first 16 characters as base
        char[] result = hash.Substring(0, 16).ToCharArray();

        // Combine remaining characters into the 16-character result
        for (int i = 16; i < hash.Length; i++)
        {
            // Because 7 and 16 share no factor, i*7 mod 16 reaches all 16 positions across each
            // run of 16 indexes. With a 64-char SHA-256 hex string, each position gets exactly
            // three XOR folds. For example, i=16 goes to 0, i=17 to 7 and i=18 to 14.
            int targetPos = (i * 7) % 16; // Distribute combined chars evenly
            char currentChar = result[targetPos];
            char newChar = hash[i];

            // Combine the two characters using XOR
            char combined = CombineHexChars(currentChar, newChar);
            result[targetPos] = combined;
        }

        // The upper-case result is later read by ConvertLettersToDigits as letters, not as hex.
        // 'A' becomes 0, not 10, so the same hash always yields the same digits.
        return new string(result).ToUpper();
    }

    private char CombineHexChars(char char1, char char2)
    {
        // Convert hex chars to integers, XOR them, convert back to hex
        int val1 = HexCharToInt(char1);
        int val2 = HexCharToInt(char2);
        // Both inputs are 0..15, so the XOR already stays in range. The mask is a guard that keeps
        // IntToHexChar from reaching its fallback.
        int combined = (val1 ^ val2) & 0xF; // XOR and ensure 0-15 range
        return IntToHexChar(combined);
    }

    private int HexCharToInt(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        // Lower-case hex letters map to 10..15 only because SECONDS_TO_CHECK_INTERNET_CONNECTIVITY
        // is 10. For example, 'c' gives 2 + 10 = 12. Any other value of that constant breaks the
        // hex decoding and changes the device ID.
        if (c >= 'a' && c <= 'f') return c - 'a' + SECONDS_TO_CHECK_INTERNET_CONNECTIVITY;
        if (c >= 'A' && c <= 'F') return c - 'A' + SECONDS_TO_CHECK_INTERNET_CONNECTIVITY;
        return 0; // Fallback
    }

    private char IntToHexChar(int value)
    {
        if (value >= 0 && value <= 9) return (char)('0' + value);
        // The reverse mapping also relies on that constant being 10. For example, 13 gives 'a' +
        // 3, which is 'd'.
        if (value >= 10 && value <= 15) return (char)('a' + value - SECONDS_TO_CHECK_INTERNET_CONNECTIVITY);
        return '0'; // Fallback
    }


    // ---------------------------------------------------------------------------
    // Heartbeat Loop (Online Status Poll)
    // Periodically calls the server (SayImOnline) to update online status and fetch
    // connection requests.
    // ---------------------------------------------------------------------------

    private void StartHeartbeatLoop()
    {
        // Prevent multiple HeartbeatAsync methods from being created
        if (_heartBeatLoopHasStarted)
            return;

        // A fresh token source is created because a cancelled one cannot be reused after
        // StopHeartbeatLoop.
        _heartbeatCts = new CancellationTokenSource();
        _ = RunHeartbeatLoopAsync(_heartbeatCts.Token);
    }
    private async Task RunHeartbeatLoopAsync(CancellationToken token)
    { // Prevent multiple HeartbeatAsync methods from being created
        if (_heartBeatLoopHasStarted)
            return;

        _heartBeatLoopHasStarted = true;

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(SECONDS_TO_SAY_IM_ONLINE_OR_CHECK_FOR_REQUESTS));

        // The first tick comes one full period after start, so no heartbeat is sent right away.
        // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException, so the
        // reset of the flag at the end is not reached in that case.
        while (await timer.WaitForNextTickAsync(token))
        {
            _heartBeatLoopHasStarted = true;

            try
            {
                await HeartbeatAsync();
            }
            catch (Exception ex)
            {
                // don't let the loop die
            }
        }

        _heartBeatLoopHasStarted = false;
    }
    private void StopHeartbeatLoop()
    {
        _heartbeatCts?.Cancel();
    }


    // ---------------------------------------------------------------------------
    // Heartbeat Tick
    // Single async tick of the heartbeat loop: tells the server "I’m online",
    // reads registration expiry info and polls for pending connection requests.
    // ---------------------------------------------------------------------------

    private async Task HeartbeatAsync()
    {
        // The offline screen is only shown after at least one beat, so the first tick still
        // attempts the server call. While a screen-sharing loop is running the tick continues
        // anyway, so requests keep being served.
        if (!isConnectedToInternet && !IsConnectedToServer && heart_beats > 0)
        {
            SetPageControlTextSafely(LblExpiration, NOT_CONNECTED_TO_INTERNET);
            SetPageControlColorSafely(LblExpiration, Colors.Red);
            ShowOrHideControls(false, false);

            if(!SharingScreenLoop_HasStarted)
            {
                return;
            }
        }
        else
        {
            if (TxtRemoteID.IsVisible != true)
            {
                ShowOrHideControls(true, true);
            }
        }

        // Prevent multiple HeartbeatAsync methods from being created
        if (HeartBeat_HasStarted)
            return;

        HeartBeat_HasStarted = true;

        LastFullError = "";

        bool has_error = false;

        // Check memory pressure and trigger GC if needed
        MemoryMonitor.CheckMemoryPressure();

		// After an error, the "Connecting" text is shown for 2 s before retrying, so the user sees
		// the status change.
		if(LblExpiration.Text.Contains(ERROR_CONTACTING_SERVER))
        {
            SetPageControlTextSafely(LblExpiration, CONNECTING_TO_SERVER);
            SetPageControlColorSafely(LblExpiration, Colors.Black);

            await Task.Delay(2000);
        }
		
		Stopwatch stp = new Stopwatch();
		stp.Start();

        // SayImOnline

        try
        {
            // SayImOnline only runs on even beats: 0, 2, 4 and so on. With a 5 s period the server
            // sees this device every 10 s, while requests are polled on every beat.
            if (heart_beats % 2 == 0)
            {
                string sResult = await web_service_client.SayImOnline(RemoveAnyScreenDataOnServer);

                // The flag to clear old screen data on the server is sent only on the first
                // successful SayImOnline call.
                RemoveAnyScreenDataOnServer = false;

                if (string.IsNullOrEmpty(sResult))
                {
                    IsConnectedToServer = false;
                    SetPageControlTextSafely(LblExpiration, "No response from server");
                    SetPageControlColorSafely(LblExpiration, Colors.Gray);
                    ImgServiceStatus.Source = _orangeLight;
                }
                else
                {
                    // The three response checks use Contains and are not exclusive, so the last
                    // one that matches decides the label. The green light is set first, so
                    // "Not Registered" and "Expired" turn it red.
                    BrivoZoIDIsExpired = false;
                    ImgServiceStatus.Source = _greenLight;

                    if (sResult.Contains("BRIVOZO_ID_NOT_REGISTERED"))
                    {
                        IsConnectedToServer = true;
                        SetPageControlTextSafely(LblExpiration, "Not Registered");
                        SetPageControlColorSafely(LblExpiration, Colors.Blue);
                        BrivoZoIDIsRegistered = false;
                        ImgServiceStatus.Source = _redLight;
                    }

                    string sExpired = "BRIVOZO_ID_EXPIRED : ";
                    if (sResult.Contains(sExpired))
                    {
                        BrivoZoIDIsExpired = true;
                        IsConnectedToServer = true;
                        string days_str = sResult.Replace(sExpired, "");
                        SetPageControlTextSafely(LblExpiration, "Expired: " + days_str);
                        SetPageControlColorSafely(LblExpiration, Colors.Red);
                        BrivoZoIDIsRegistered = false;
                        ImgServiceStatus.Source = _redLight;
                    }

                    string sRegistered = "BRIVOZO_ID_REGISTERED : ";
                    if (sResult.Contains(sRegistered))
                    {
                        IsConnectedToServer = true;

                        // [minimal_ver | can_use_clipboard | memo_data | <BrivoZo ID> ] | Memo to send to all users

                        string payload_with_memo = "";

                        // The response is split at the first " | ". The text before it is the
                        // registration part and the text after it is the payload.
                        int index_separator = sResult.IndexOf(" | ");
                        if (index_separator >= 0)
                        {
                            payload_with_memo = sResult.Substring(index_separator + " | ".Length);
                            sResult = sResult.Substring(0, index_separator);
                            LastServiceMemo = payload_with_memo.Split('|')[0].Trim();
                        }

                        string minimal_version;

                        minimal_version = "";
                        if (payload_with_memo.Length > 0)
                        {
                            minimal_version = payload_with_memo;
                            int idx_separator = minimal_version.IndexOf("|");
                            if (idx_separator >= 0)
                            {
                                // The substring keeps the text from the first '|' onward, then
                                // strips '|' and spaces. For example, "x| 2.5" gives "2.5".
                                minimal_version = minimal_version.Substring(idx_separator);
                                minimal_version = minimal_version.Replace("|", "");
                                minimal_version = minimal_version.Replace(" ", "");
                            }

                            if (minimal_version.Length > 0)
                            {
                                try
                                {
                                    AppShell.MinimumAppVersion = Convert.ToDouble(minimal_version, CultureInfo.InvariantCulture);

                                    if (AppShell.MinimumAppVersion > 0)
                                    {
                                        if (Convert.ToDouble(AppShell.AppVersion, CultureInfo.InvariantCulture) < AppShell.MinimumAppVersion)
                                        {
                                            AppShell.AppMustBeUpgraded = true;

                                            BtnFileTransfer.IsVisible = false;
                                            BtnConnectTo.Text = "Please Upgrade!";
                                            BtnConnectTo.WidthRequest = 240;

                                            TxtRemoteID.Text = "";
                                            TxtRemoteID.IsEnabled = false;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppShell.MinimumAppVersion = -1;
                                }
                            }
                        }


                        // The && binds tighter than ||. The label is rewritten when the ID is
                        // unregistered, or when the label has no " days" and the ID is not
                        // expired.
                        if (!BrivoZoIDIsRegistered || (!LblExpiration.Text.Contains(" days")) && !BrivoZoIDIsExpired)
                        {
                            string id = sResult.Replace(sRegistered, "");
                            int days_to_expire = BrivoZo_Utils.GetDaysTo(id);

                            SetPageControlTextSafely(LblExpiration,
                                id + " - " + "(" + days_to_expire.ToString() + " days)");

                            var colorGreen = Color.FromRgb(0x00, 0x96, 0x00);
                            SetPageControlColorSafely(LblExpiration, colorGreen);

                            BrivoZoIDIsRegistered = true;
                            // This runs once per page instance. The connect controls and lists are
                            // enabled on the first registered response.
                            if (btnConnect_Enabled_Set == false)
                            {
                                ShowOrHideControls(true, true);
                                RefreshRecentIDsList();
                                RefreshTrustedIDsList();
                                btnConnect_Enabled_Set = true;
                                BtnConnectTo.IsEnabled = true;
                            }
                        }
                        else
                        {
                            sResult = payload_with_memo;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only a failure whose inner message contains "fail" marks the server as disconnected.
            // Other errors keep IsConnectedToServer unchanged.
            if (ex.InnerException?.Message.Contains("fail") == true)
            {
                IsConnectedToServer = false;
            }
            AppShell.AddToSystemLogs(ex.Message);
            has_error = true;
            LastFullError = ERROR_CONTACTING_SERVER + ex.Message;

            SetPageControlTextSafely(LblExpiration, "Error contacting server: ...");
            SetPageControlColorSafely(LblExpiration, Colors.Red);
            ImgServiceStatus.Source = _orangeLight;
        }

        // GetRequest
        try
        {
            // Requests are only polled for a registered, unexpired ID, so unregistered devices
            // never see a prompt.
            if (BrivoZoIDIsRegistered && !BrivoZoIDIsExpired)
            {
                Request request = await web_service_client.AnyRequests();

                if (request.Type != RequestType.None)
                {
                    // The time spent on the prompt and the consent is the user's, not the
                    // connection's.
                    stp.Stop();
                    // The key joins the type and the ID, so accepting screen sharing from an ID
                    // does not also accept file transfer from the same ID.
                    string request_key = request.Type.ToString() + request.RequesterID;

                    bool answered_yes = false;
                    if (arRequesterIDs.Contains(request_key))
                    {
                        answered_yes = true;
                    }

                    if (!answered_yes)
                    {
                        answered_yes = IsIDExistingInTrustedIDs(request.RequesterID);
                    }

                    if (!answered_yes)
                    {
                        answered_yes = await Shell.Current.CurrentPage.DisplayAlertAsync(AppShell.AppTitle, "Do you accept the following ID to connect to your device?" + Environment.NewLine + Environment.NewLine +
                            request.Type.ToString() + " with:" + Environment.NewLine + request.RequesterID, "Yes", "No");
                    }

                    if (answered_yes)
                    {
                        // The requester is only recorded and the connection only accepted if the
                        // sharing loop actually starts. Otherwise the request counts as rejected.
                        if(await StartSharingScreenLoop())
                        {
                            await BrivoZoSettings.AddRecentIdAsync(request.RequesterID, "");
                            if (!arRequesterIDs.Contains(request_key))
                                arRequesterIDs.Add(request_key);

                            ShowOrHideControls(false, true);

                            string name = BrivoZoSettings.GetNameById(request.RequesterID);


                            lblRecentIDs.Text = "You are " + Environment.NewLine +
                                request.Type.ToString() + " with:" + Environment.NewLine +
                                BrivoZo_Utils.SeparateIn4Digits(request.RequesterID) + Environment.NewLine +
                                "Name: " + name + Environment.NewLine + Environment.NewLine +
                                            (BrivoZo.Platforms.Android.TapService.Instance != null ? "Remote user can work on your device." : "Remote user can NOT work on your device.");

                            BtnStopSendingScreen.IsVisible = true;
                            await web_service_client.AcceptTheConnection(request.RequesterID);
                        }
                        else
                        {
                            answered_yes = false;
                        }
                    }
                    
                    if(!answered_yes)
                    {
                        await Shell.Current.CurrentPage.DisplayAlertAsync(AppShell.AppTitle, "You REJECTED the request.", "OK");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppShell.AddToSystemLogs(ex.Message);
            has_error = true;
        }

        // The count goes up even when calls fail, so the even/odd SayImOnline schedule keeps
        // moving.
        heart_beats++;

        // Calc connection speed
        int con_speed = -1;
        string short_file_name = "connection_speed_err.png";
        try
        {
            stp.Stop();
            int millisecs = (int)stp.Elapsed.TotalMilliseconds;

            string speed_text = "Rspns = " + millisecs.ToString() + " ms , ";

            speed_text = heart_beats.ToString() +  ") " + speed_text + "Time = " + Math.Round(stp_ConnectPage.Elapsed.TotalSeconds,2).ToString() + " s";
            AppShell.AddToSystemLogs(speed_text);

            // Elapsed time maps to speed levels 5..0 at the bounds 300, 600, 800, 2000 and 5000
            // ms. It counts the server calls up to a request, not the 2 s delay or a user prompt.
            if (millisecs < 300)
            {
                con_speed = 5;
            }
            else if (millisecs < 600)
            {
                con_speed = 4;
            }
            else if (millisecs < 800)
            {
                con_speed = 3;
            }
            else if (millisecs < 2000)
            {
                con_speed = 2; ;
            }
            else if (millisecs < 5000)
            {
                con_speed = 1;
            }
            else
                con_speed = 0;
        }
        catch (Exception ex)
        {
            has_error = true;
        }

        if (has_error)
        {
            imgConnectionSpeed.Source = "connection_speed_err.png";
        }
        else
        {
            // This averages with the last value using integer division. For example, 5 and 2 give
            // 3, so the light moves gradually.
            con_speed = (con_speed + Last_ConnectionSpeed) / 2;

            if (con_speed < 0) con_speed = 0;
            if (con_speed > 5) con_speed = 5;

            short_file_name = "connection_speed_" + con_speed.ToString() + ".png";
            imgConnectionSpeed.Source = short_file_name;

            Last_ConnectionSpeed = con_speed;
        }

        // If this line is not reached, every later tick returns early at the guard above. The try
        // blocks make sure it is reached.
        HeartBeat_HasStarted = false;
    }


    // ---------------------------------------------------------------------------
    // Page Lifecycle Methods
    // On Appearing: recreates the web service client, starts internet checking,
    // reads settings, refreshes lists and starts the heartbeat loop.
    // ---------------------------------------------------------------------------

    protected async override void OnAppearing()
    {
        base.OnAppearing();

        // The client is recreated on every appearance, so state from an old client does not carry
        // over.
        if (web_service_client != null)
        {
            web_service_client.Dispose();
        }

        web_service_client = new BrivoZoWebServiceClient();

        StartInternetChecking();

        await BrivoZoSettings.ReadAsync();

        RefreshRecentIDsList();
        RefreshTrustedIDsList();

        StartHeartbeatLoop();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }


    // ---------------------------------------------------------------------------
    // Internet Connectivity Check
    // Periodically probes connectivity (NetworkAccess + a reachable host chosen in preferences)
    // and updates the ImgInternetStatus traffic-light indicator.
    // ---------------------------------------------------------------------------

    private void StartInternetChecking()
    {
        if (_isInternetCheckingTimerRunning) 
            return;

        _isInternetCheckingTimerRunning = true;

        // Immediate first-run, then use non-overlapping timer
        _ = CheckInternetConnection();

        // This timer only repeats while the flag is set. StopInternetChecking ends it at its next
        // tick.
        Device.StartTimer(TimeSpan.FromSeconds(SECONDS_TO_CHECK_INTERNET_CONNECTIVITY), () =>
        {
            if (!_isInternetCheckingTimerRunning) 
                return false;
            
            _ = CheckInternetConnection(); // not awaited – timer continues regardless
            return _isInternetCheckingTimerRunning;
        });
    }

    private void StopInternetChecking()
    {
        _isInternetCheckingTimerRunning = false;
    }
    private async Task CheckInternetConnection()
    {
        // The whole check, including the HTTP probe, runs through the main thread. That is needed
        // for the image update, and the await keeps the UI from blocking.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                isConnectedToInternet = false;

                try
                {
                    // First check if device has basic network connectivity
                    isConnectedToInternet = Connectivity.NetworkAccess == NetworkAccess.Internet;

                    if (isConnectedToInternet)
                    {
                        // Then check if we can actually reach external services
                        // without that you can have an internet connection but sometimes you can't reach necessary sites
                        isConnectedToInternet = await CheckWithReachableHost();
                    }
                }
                catch (Exception ex)
                {
                    AppShell.AddToSystemLogs("Internet Connectivity check failed: " + ex.Message);
                    isConnectedToInternet = false;
                }
                // Update UI based on connection status
                ImgInternetStatus.Source = isConnectedToInternet ? _greenLight : _redLight;
            }
            catch (Exception ex)
            {
                ImgInternetStatus.Source = _orangeLight;
                AppShell.AddToSystemLogs("Internet check error: " + ex.Message);
            }
        });
    }

    private async Task<bool> CheckWithReachableHost()
    {
        // The semaphore stops overlapping probes when a 5 s timeout runs against the 10 s timer.
        // The release sits after the catch blocks, which catch all exceptions, so it is always
        // reached.
        await semaphore_CheckingInternet.WaitAsync();

        // Check with a short timeout in order to alert user faster
        bool hasConnection = false;

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(SECONDS_TO_TIMEOUT_OF_INTERNET_CHECKING_HOST);
            
            // The host is chosen by the "ConnectivityOption" preference and defaults to "Google".
            string url_to_check = ConnectivityEndpoints.GetUrl(Preferences.Get("ConnectivityOption", "Google"));

            var response = await client.GetAsync(url_to_check);

            hasConnection = response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            hasConnection = false;
        }
        catch (TaskCanceledException)
        {
            // Timeout occurred
            hasConnection = false;
        }
        catch (Exception ex)
        {
            AppShell.AddToSystemLogs("Reachable host check failed: " + ex.Message);
            hasConnection = false;
        }

        semaphore_CheckingInternet.Release();

        return hasConnection;
    }

    async void OnClick_BtnConnectTo(object sender, EventArgs e)
    {
        await OnClick_ConnectionButtons(RequestType.ScreenSharing);
    }
    async void OnClick_BtnFileTransfer(object sender, EventArgs e)
    {
        await OnClick_ConnectionButtons(RequestType.FileTransfer);
    }
}
