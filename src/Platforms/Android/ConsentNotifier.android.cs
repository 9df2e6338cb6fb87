namespace BrivoZo.Platforms.Android
{
    /// <summary>
    /// Tells the page whether the user allowed the screen capture.
    /// </summary>
    public static class ConsentNotifier
    {
        public static event Action ConsentGranted;
        public static event Action ConsentDenied;

        public static void RaiseConsentGranted() => ConsentGranted?.Invoke();
        public static void RaiseConsentDenied() => ConsentDenied?.Invoke();
    }
}
