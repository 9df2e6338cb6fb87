namespace BrivoZo
{
    /// <summary>
    /// The hosts that the Internet check may ask, by the name chosen in Settings.
    /// </summary>
    public static class ConnectivityEndpoints
    {
        private static readonly Dictionary<string, string> Urls = new()
        {
            { "Google", "https://www.google.com/generate_204" },
            { "Microsoft", "https://www.msftconnecttest.com/connecttest.txt" },
            { "Apple", "https://captive.apple.com/hotspot-detect.html" }
        };

        public static List<string> Names { get; } = Urls.Keys.ToList();

        /// <summary>
        /// An option that is itself an absolute URL is used as it is; an unknown name falls back
        /// to Google.
        /// </summary>
        public static string GetUrl(string option)
        {
            if (Uri.IsWellFormedUriString(option, UriKind.Absolute))
                return option;
            return Urls.TryGetValue(option ?? "", out var url) ? url : Urls["Google"];
        }
    }
}
