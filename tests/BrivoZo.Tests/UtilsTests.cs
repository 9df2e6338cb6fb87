/*
 * Checks BrivoZo_Utils helpers and the event list parsing of ConnectPage directly: parity digits,
 * 4-digit grouping, compression round trips, day counting, and reading event parameter texts back
 * into the list format.
 */
using System.Globalization;
using static BrivoZo.BrivoZo_Utils;

namespace BrivoZo.Tests;

public class UtilsTests
{
    [Fact]
    public void ParityDigitAcceptsTheIdItMadeAndRejectsAChangedDigit()
    {
        string first15 = "874051223041314";
        string id = first15 + GetParityDigit(first15);
        Assert.Equal(id[15] - '0', GetParityDigit(id.Substring(0, 15)));

        // Raising any one of the first 15 digits by one, with 9 wrapping to 0, must change the
        // parity digit.
        for (int i = 0; i < 15; i++)
        {
            var changed = id.ToCharArray();
            changed[i] = (char)('0' + (changed[i] - '0' + 1) % 10);
            Assert.NotEqual(id[15] - '0', GetParityDigit(new string(changed, 0, 15)));
        }
    }

    [Fact]
    public void SeparateIn4DigitsGroupsAnId()
    {
        Assert.Equal("8740 5122 3041 3140", SeparateIn4Digits("8740512230413140"));
        Assert.Equal("12345", SeparateIn4Digits("12345").Replace(" ", ""));
        // Groups run from the left, so a short tail stays at the end.
        Assert.Equal("1234 5", SeparateIn4Digits("12345"));
    }

    [Fact]
    public async Task CompressedBytesComeBackAsTheyWere()
    {
        // The 5000 bytes repeat every 13, so the compressed form must be shorter.
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 % 13)).ToArray();
        var compressed = await CompressAsync(bytes);
        Assert.True(compressed.Length < bytes.Length);
        Assert.Equal(bytes, await DecompressAsync(compressed));
    }

    [Fact]
    public void DaysToCountsWholeDaysFromToday()
    {
        string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Assert.Equal(30, GetDaysTo(Day(30)));
        // A leading space is allowed, and past dates give negative counts.
        Assert.Equal(0, GetDaysTo(" " + Day(0)));
        Assert.Equal(-2, GetDaysTo(Day(-2)));
    }

    [Fact]
    public void EventsListTakesMouseAndKeyItemsAndSkipsABrokenOne()
    {
        int count = ConnectPage.AddManyEventsToTheList(
            "qsEventID=102&qsMsX=382.5&qsMsY=857.5&qsMsDelta=0|||qsEventID=101&qsKeyCode=65|||qsEventID=abc&qsMsX=1", out string events);

        // The count covers all three items, but the list holds only the mouse and key ones. The
        // item with qsEventID=abc is dropped, and each kept item ends in |||.
        Assert.Equal(3, count);
        Assert.Equal(ConnectPage.FormatTheEvent_Mouse(102, 382.5, 857.5, 0) + "|||" + "101|65|||", events);
    }

    [Fact]
    public void MouseAndKeyboardParameterTextsAreReadBackAsEvents()
    {
        string mouse = GetEventSaving_Mouse_PageParams("5235922179310025", 1005, 12.346, 94.5, 0);
        string key = GetURL_KeyboardEventSaving("5235922179310025", 1011, 27);

        // Texts built by the app's own builders must parse back to the same events.
        ConnectPage.AddManyEventsToTheList(mouse + "|||" + key, out string events);

        Assert.Equal(ConnectPage.FormatTheEvent_Mouse(1005, 12.346, 94.5, 0) + "|||1011|27|||", events);
    }
}
