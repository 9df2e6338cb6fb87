using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace BrivoZo
{
    /// <summary>
    /// Pure helpers shared by the app and the web service: ID formatting and checking, the ID and
    /// date encodings with their checksums, event parameter texts and GZip compression.
    /// No MAUI types here, so the service can link this file as it is.
    /// </summary>
    public static class BrivoZo_Utils
    {
        public enum LorbeniaEvents
        {
            MouseClick_Left = 1,
            MouseClick_Right = 2,
            MouseDoubleClick = 3,
            MirrorWindowClosed = 4,
            BatchEventsSending = 5,
            SetScreenShotQuality = 6
        }

        // Each character of an encoded text is shifted by the key digit of its position, then
        // written as two hex digits.
        private const string ENCODING_KEY = "7310592846";

        public static string SeparateIn4Digits(string id)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                if (i > 0 && i % 4 == 0)
                    sb.Append(' ');
                sb.Append(id[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The Luhn check digit of the given digits, so that the digits followed by it pass the
        /// Luhn test.
        /// </summary>
        public static int GetParityDigit(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 0)
                {
                    d *= 2;
                    if (d > 9) d -= 9;
                }
                sum += d;
            }
            return (10 - sum % 10) % 10;
        }

        public static string GetEncoded_BrivoZoID(string id, out int checksum)
        {
            checksum = GetCheckSum(id);
            return Encode(id);
        }

        public static string GetEncodedDateTime()
        {
            return Encode(DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        }

        public static int GetDateTimeCheckSum(string encodedDateTime)
        {
            return GetCheckSum(encodedDateTime);
        }

        public static int GetGeneralEventCheckSum(string remoteId, int eventId, string eventParams)
        {
            return GetCheckSum(remoteId + "#" + eventId.ToString(CultureInfo.InvariantCulture) + "#" + eventParams);
        }

        public static string GetEventSaving_Mouse_PageParams(string remoteId, int eventId, double x, double y, int windowed)
        {
            return "qsRemID=" + remoteId
                + "&qsEventID=" + eventId.ToString(CultureInfo.InvariantCulture)
                + "&qsMsX=" + x.ToString(CultureInfo.InvariantCulture)
                + "&qsMsY=" + y.ToString(CultureInfo.InvariantCulture)
                + "&qsMsDelta=0"
                + "&qsWindowed=" + windowed.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetURL_KeyboardEventSaving(string remoteId, int eventId, int keyCode)
        {
            return "qsRemID=" + remoteId
                + "&qsEventID=" + eventId.ToString(CultureInfo.InvariantCulture)
                + "&qsKeyCode=" + keyCode.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whole days from today to the given date (yyyy-MM-dd); negative once it has passed.
        /// </summary>
        public static int GetDaysTo(string date)
        {
            var day = DateTime.ParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return (int)(day - DateTime.Today).TotalDays;
        }

        public static async Task<byte[]> CompressAsync(byte[] bytes)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            {
                await gzip.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
            return output.ToArray();
        }

        public static async Task<byte[]> DecompressAsync(byte[] bytes)
        {
            using var input = new MemoryStream(bytes);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            await gzip.CopyToAsync(output).ConfigureAwait(false);
            return output.ToArray();
        }

        private static string Encode(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
                sb.Append(((text[i] + ENCODING_KEY[i % ENCODING_KEY.Length] - '0') & 0xFF).ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static int GetCheckSum(string text)
        {
            int sum = 0;
            for (int i = 0; i < text.Length; i++)
                sum = (sum * 31 + text[i] * (i + 1)) % 99991;
            return sum;
        }
    }
}
