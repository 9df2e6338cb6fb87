/*
 * Shows a live view of a remote screen and sends taps on it back as mouse events.
 * StartPeriodicUpdates polls the web service about every 100 ms, and each JPEG frame is pushed
 * into a WebView through JavaScript instead of reloading the page. Pan and pinch gestures move and
 * scale the WebView itself, and the shared offset and scale fields are also used to map tap
 * positions back to 0–1 coordinates on the remote screen. Leaving the page stops polling, releases
 * keyboard modifiers and tells the server the sharing ended.
 */
using static BrivoZo.BrivoZo_Utils;

namespace BrivoZo;

public partial class Mirror : ContentPage
{
	/// <summary>
	/// Identifies the remote session; it is handed to the keyboard view and to every service call
	/// on this page.
	/// </summary>
	String RemoteID = "";
	bool PeriodicUpdatesStopped = false;
	/// <summary>
	/// The wait comes after each fetch, so at most about ten frames are requested per second.
	/// </summary>
	readonly TimeSpan _updateInterval = TimeSpan.FromMilliseconds(100);
	int images_downloaded = 0;
    /// <summary>
    /// Set while a frame is being fetched so the loop never starts a second fetch on top of a
    /// running one.
    /// </summary>
    bool _isUpdating = false;
	bool _webViewInitialized = false;

    // Pan (Translation) variables
    private double _xOffset = 0;
    private double _yOffset = 0;
    /// <summary>
    /// Offset at the start of the current pan, needed because the pan's TotalX and TotalY are
    /// measured from where the gesture began.
    /// </summary>
    private double _lastX = 0;
    private double _lastY = 0;

    // Zoom variables
    private double _currentScale = 1.0;
    /// <summary>
    /// Scale at the start of a pinch; each running update multiplies it by the gesture's Scale.
    /// </summary>
    private double _startScale = 1.0;

    /// <summary>
    /// Stays zero until the first SizeChanged, and while it is zero ApplyPanBoundaries leaves
    /// offsets unclamped.
    /// </summary>
    private double _webViewWidth = 0;
    private double _webViewHeight = 0;
    /// <summary>
    /// These two flags make pan and pinch exclusive, so whichever starts first blocks the other
    /// until it ends.
    /// </summary>
    private bool isPinching = false;
    private bool isPanning = false;

	/// <summary>
	/// Size of the decoded frame, read back from the img element after each update.
	/// </summary>
	private int _imageNaturalWidth = 0;
	private int _imageNaturalHeight = 0;

    public Mirror(string _remote_id)
    {
        InitializeComponent();

        RemoteID = _remote_id;
        KeyboardView.SetRemoteID(RemoteID);
        NavigationPage.SetHasNavigationBar(this, false);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // The size is tracked so pan boundaries can use the real rendered WebView size. It is
        // attached on each appearance, since OnDisappearing removes it.
        MirrorWebView.SizeChanged += OnWebViewSizeChanged;
        // This is async void, so it returns at its first await and the loop keeps running in the
        // background.
        StartPeriodicUpdates();
    }

    /// <summary>
    /// Polling is stopped and modifier keys released before the server call, so no frame or stuck
    /// key follows the stop notice.
    /// </summary>
    protected override async void OnDisappearing()
    {

		base.OnDisappearing();

        StopPeriodicUpdates();
        KeyboardView.EnsureModifierKeysAreReleased();

        // Now let's tell the server we wanna stop sharing

        using (var _brivozo_ws = new BrivoZoWebServiceClient())
        {
            await _brivozo_ws.TellTheServerSharingWasClosedOrCancelled(RemoteID);
        }



        MirrorWebView.SizeChanged -= OnWebViewSizeChanged;
    }

    private async void StartPeriodicUpdates()
    {
        PeriodicUpdatesStopped = false;
        while (!PeriodicUpdatesStopped)
        {
            if (!_isUpdating)
            {
                await UpdateImage();
            }
            await Task.Delay(_updateInterval);
        }
    }

    /// <summary>
    /// The loop checks the flag only after its current delay, so one more fetch can still finish
    /// after this call.
    /// </summary>
    private void StopPeriodicUpdates()
    {
        _isUpdating = false;
        PeriodicUpdatesStopped = true;
    }

    /// <summary>
    /// The fetch and display run on the main thread because the WebView is updated. An exception
    /// only changes the page title, and the finally block clears the guard so the next tick can try
    /// again.
    /// </summary>
    private async Task UpdateImage()
    {
        if (_isUpdating) return;

        _isUpdating = true;

        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                using (BrivoZoWebServiceClient client = new BrivoZoWebServiceClient())
                {
                    var result = await client.ReceiveScreen(RemoteID);

                    // A frame is shown only when error_code is -1 and it is not a still image;
                    // other results are skipped without changing the view.
                    if ((!result.is_still_image) && result.error_code == -1)
                    {
                        if (result.screen_bytes is not null)
                        {
                            // Use WebView to display the image data directly for better performance
                            await UpdateImageWebViewEfficient(result.screen_bytes);
                        }
                    }
                }
            });

            // Counts only fetches that threw no exception, including those whose frame was
            // skipped.
            images_downloaded++;
        }
        catch (Exception)
        {
            Title = "Error updating!";
        }
        finally
        {
            _isUpdating = false;
        }

    }

    private async Task InitializeWebView()
    {
        if(!_webViewInitialized)
        {
            // object-fit: contain fits the whole frame inside the WebView and leaves white bars
            // where aspect ratios differ.
            var html = @"
            <!DOCTYPE html>
            <html>
            <head>
                <style>
                    body, html {
                        margin: 0;
                        padding: 0;
                        width: 100%;
                        height: 100%;
                        overflow: hidden;
                        background: white;
                    }
                    img {
                        width: 100%;
                        height: 100%;
                        object-fit: contain;
                        display: block;
                    }
                </style>
            </head>
            <body>
                <img id='remoteScreen' src='' />
            </body>
            </html>";

            MirrorWebView.Source = new HtmlWebViewSource { Html = html };
            _webViewInitialized = true;

            // The flag is set before this wait, so later calls skip setup instead of waiting
            // again.
            await Task.Delay(500); // Give WebView time to fully initialize
        }
    }

    /// <summary>
    /// Empty or null data returns at once. Errors inside are swallowed, so a failed frame leaves
    /// the previous image on screen.
    /// </summary>
    private async Task UpdateImageWebViewEfficient(byte[] imageData)
    {
        if (imageData == null || imageData.Length == 0)
            return;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // Initialize WebView if needed
                if (!_webViewInitialized)
                {
                    await InitializeWebView();
                }

                // Convert image data to base64
                string base64 = Convert.ToBase64String(imageData);
                // Base64 text contains no quote characters, so the data URI can sit inside the
                // single-quoted JavaScript string below.
                string dataUri = $"data:image/jpeg;base64,{base64}";

                // Update the image via JavaScript (much faster than HTML reload)
                string script = $"document.getElementById('remoteScreen').src = '{dataUri}';";

                await MirrorWebView.EvaluateJavaScriptAsync(script);

                // **Get actual image dimensions**

                // Small delay to ensure image is loaded
                await Task.Delay(100);

                // Returns '0,0' while the image has not decoded yet, which still parses and sets
                // the stored size to zero.
                string getDimensionsScript = @"
                (function() {
                    const img = document.getElementById('remoteScreen');
                    if (!img || !img.naturalWidth) return '0,0';
                    return img.naturalWidth + ',' + img.naturalHeight;
                })();
            ";

                var dimensionsResult = await MirrorWebView.EvaluateJavaScriptAsync(getDimensionsScript);

                // A result such as "1920,1080" splits into two parts that become width 1920 and
                // height 1080; anything else keeps the previous values.
                if (!string.IsNullOrEmpty(dimensionsResult) && dimensionsResult.Contains(","))
                {
                    var dims = dimensionsResult.Split(',');
                    if (dims.Length == 2 &&
                        int.TryParse(dims[0], out int width) &&
                        int.TryParse(dims[1], out int height))
                    {
                        _imageNaturalWidth = width;
                        _imageNaturalHeight = height;
                    }
                }
            }
            catch (Exception)
            {
                // Handle errors gracefully
            }
        });
    }

    private void OnWebViewSizeChanged(object sender, EventArgs e)
    {
        // Track actual WebView size for boundary calculations
        _webViewWidth = MirrorWebView.Width;
        _webViewHeight = MirrorWebView.Height;
    }


    /// <summary>
    /// Pan offsets are saved only at start, completion or cancel, so each running update is
    /// computed from the start offset plus the total drag.
    /// </summary>
    private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        // Skip panning if we're currently pinching
        if (isPinching)
            return;

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _lastX = _xOffset;
                _lastY = _yOffset;
                isPanning = true;
                break;

            case GestureStatus.Running:
                // Scale panning speed with the current zoom level
                double panSpeed = _currentScale * 0.5;

                // Example: at scale 2 the speed factor is 1.0, so a 100-unit drag from offset 0
                // gives 100 before clamping; at scale 1 the same drag gives 50.
                double newX = _lastX + (e.TotalX * panSpeed);
                double newY = _lastY + (e.TotalY * panSpeed);

                ApplyPanBoundaries(ref newX, ref newY);

                _xOffset = newX;
                _yOffset = newY;
                ApplyTransformation();
                break;

            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                _lastX = _xOffset;
                _lastY = _yOffset;
                isPanning = false;
                break;
        }
    }

    /// <summary>
    /// Pinch scale is clamped to the range 1.0 to 5.0, and after every change the pan offset is
    /// rescaled and clamped again.
    /// </summary>
    private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
    {
        // Skip pinching if we're currently panning
        if (isPanning)
            return;

        switch (e.Status)
        {
            case GestureStatus.Started:
                _startScale = _currentScale;
                isPinching = true;
                break;

            case GestureStatus.Running:
                double newScale = _startScale * e.Scale;
                newScale = Math.Max(1.0, Math.Min(5.0, newScale));

                // Only update if scale actually changed significantly
                if (Math.Abs(newScale - _currentScale) > 0.01)
                {
                    // Changes of 0.01 or less are ignored to avoid redrawing on tiny jitter.
                    double previousScale = _currentScale;
                    _currentScale = newScale;
                    AdjustPanForScale(previousScale);
                    ApplyTransformation();
                }
                break;

            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                _startScale = _currentScale;
                isPinching = false;
                break;
        }
    }

    /// <summary>
    /// Limits the offset to half the extra size that zoom adds. Example: width 400 at scale 2 gives
    /// 800, so x stays within -200 to 200; at scale 1 the limit is 0 and panning is locked.
    /// </summary>
    private void ApplyPanBoundaries(ref double x, ref double y)
    {
        if (_webViewWidth <= 0 || _webViewHeight <= 0)
            return;

        double scaledWidth = _webViewWidth * _currentScale;
        double scaledHeight = _webViewHeight * _currentScale;

        double maxX = Math.Max(0, (scaledWidth - _webViewWidth) / 2);
        double maxY = Math.Max(0, (scaledHeight - _webViewHeight) / 2);
        double minX = -maxX;
        double minY = -maxY;

        x = Math.Max(minX, Math.Min(maxX, x));
        y = Math.Max(minY, Math.Min(maxY, y));
    }

    /// <summary>
    /// Example: going from scale 2 to 3 gives a ratio of 1.5, so an offset of 100 becomes 150
    /// before it is clamped to the new bounds.
    /// </summary>
    private void AdjustPanForScale(double previousScale)
    {
        // Adjust pan position by the change since the last update, not since the gesture began
        double scaleRatio = _currentScale / previousScale;

        _xOffset *= scaleRatio;
        _yOffset *= scaleRatio;

        ApplyPanBoundaries(ref _xOffset, ref _yOffset);
    }

    /// <summary>
    /// All three properties are set together so the stored fields and the WebView stay in step.
    /// </summary>
    private void ApplyTransformation()
    {
        MirrorWebView.Scale = _currentScale;
        MirrorWebView.TranslationX = _xOffset;
        MirrorWebView.TranslationY = _yOffset;
    }

    private async void OnSingleTap(object sender, TappedEventArgs e)
    {
        // Example: tap X 300, TranslationX 100 and Scale 2 give adjusted X 100; with width 400
        // that is 0.25, shown as 25% and sent as 0.25.
        var position = e.GetPosition(MirrorWebView);

        if (position.HasValue)
        {
            // Adjust for current zoom and pan
            double adjustedX = (position.Value.X - MirrorWebView.TranslationX) / MirrorWebView.Scale;
            double adjustedY = (position.Value.Y - MirrorWebView.TranslationY) / MirrorWebView.Scale;

            // Convert to relative screen coordinates (0.0 to 1.0)
            double screenX = adjustedX / MirrorWebView.Width;
            double screenY = adjustedY / MirrorWebView.Height;

            // Clamp between 0 and 1
            screenX = Math.Max(0, Math.Min(1.0, screenX));
            screenY = Math.Max(0, Math.Min(1.0, screenY));

            // Convert to percentage for display
            int percentX = (int)Math.Round(screenX * 100);
            int percentY = (int)Math.Round(screenY * 100);

            // Optional: Show feedback
            this.Title = $"Sngl: X={percentX}%, Y={percentY}%";

            using (BrivoZoWebServiceClient client = new BrivoZoWebServiceClient())
            {
                await client.SendMouseEvent(RemoteID, LorbeniaEvents.MouseClick_Left, screenX, screenY);
            }
        }
    }

    /// <summary>
    /// Uses the same coordinate mapping as a single tap but sends a double-click event.
    /// </summary>
    private async void OnDoubleTap(object sender, TappedEventArgs e)
    {
        var position = e.GetPosition(MirrorWebView);

        if (position.HasValue)
        {
            double adjustedY = (position.Value.Y - MirrorWebView.TranslationY) / MirrorWebView.Scale;
            double adjustedX = (position.Value.X - MirrorWebView.TranslationX) / MirrorWebView.Scale;

            // Convert to relative screen coordinates
            double screenX = adjustedX / MirrorWebView.Width;
            double screenY = adjustedY / MirrorWebView.Height;

            // Clamp between 0 and 1
            screenX = Math.Max(0, Math.Min(1.0, screenX));
            screenY = Math.Max(0, Math.Min(1.0, screenY));

            // Convert to percentage for display
            int percentX = (int)Math.Round(screenX * 100);
            int percentY = (int)Math.Round(screenY * 100);

            this.Title = $"Dbl: X={percentX}%, Y={percentY}%";

            using (BrivoZoWebServiceClient client = new BrivoZoWebServiceClient())
            {
                await client.SendMouseEvent(RemoteID, LorbeniaEvents.MouseDoubleClick, screenX, screenY);
            }
        }
    }



    // Reset view to original position and scale
    public void ResetView()
    {
        // _startScale is not reset here, but the next pinch start copies it from _currentScale
        // anyway.
        _currentScale = 1.0;
        _xOffset = 0;
        _yOffset = 0;
        ApplyTransformation();
        Title = "View Reset";
    }
}
