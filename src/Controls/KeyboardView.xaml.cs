/*
 * Turns taps on an on-screen keyboard into Windows virtual-key codes and sends them for the remote
 * set by SetRemoteID, opening a new BrivoZoWebServiceClient for each send. Character, punctuation
 * and special buttons carry their key in CommandParameter. The Shift, Ctrl and Alt toggle buttons
 * send key down or key up as they change, and their toggled states decide how later keys are
 * mapped. Changing Shift relabels the buttons so each face shows the character it will send.
 * EnsureModifierKeysAreReleased sends key up for each modifier still toggled and clears its
 * button.
 */
using Microsoft.Maui.Controls;

namespace BrivoZo.Controls;

public partial class KeyboardView : ContentView
{
    // Windows VK codes for modifier keys
    private const int VK_SHIFT = 0x10;   // 16
    private const int VK_CONTROL = 0x11; // 17
    private const int VK_ALT = 0x12;   // 18

    /// <summary>
    /// Stays empty until SetRemoteID is called. SendModifierVk sends nothing while it is empty, but
    /// key presses and modifier releases are still sent with it.
    /// </summary>
    private string RemoteID = "";

    public KeyboardView()
    {
        InitializeComponent();
        // Runs at construction so the button faces match the starting Shift state.
        UpdateKeyLabels();
    }

    public void SetRemoteID(string remote_id) {
        RemoteID = remote_id;
    }

    // --- Modifier key states ---
    private bool Shift => ShiftKey.IsToggled;
    private bool Ctrl => CtrlKey.IsToggled;
    private bool Alt => AltKey.IsToggled;
	
	
	// --- Character key (A-Z, 0-9 and symbols) ---
	
	private void OnCharClicked(object sender, EventArgs e)
	{
		if (sender is not Button btn) return;

		// CommandParameter gives us the input character
		var input = btn.CommandParameter as string;
		// Only a single-character parameter is handled; a missing or longer one is ignored.
		if (string.IsNullOrEmpty(input) || input.Length != 1) return;

		char ch = input[0];
		char finalChar;

		if (char.IsLetter(ch))
		{
			// Letters are case-sensitive
			finalChar = Shift ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
		}
		else if (char.IsDigit(ch))
		{
			// Shifted numbers produce punctuation -> must use punctuation mapping
			finalChar = Shift ? ApplyShiftForPunctuation(ch) : ch;
		}
		else
		{
			// Non-letter direct character
			finalChar = ch;
		}

		// Digits map from the unshifted character because the shifted symbol comes from the same
		// key. For example, Shift+'2' sends finalChar '@' but vk 0x32. Letters map through
		// uppercase, so 'a' gives 0x41.
		int vk = MapCharToVk(char.IsDigit(ch) ? ch : finalChar);

		// Send key
		HandleKeyPressed(vk, finalChar.ToString());
	}

	
	private void OnPunctClicked(object sender, EventArgs e)
	{
		if (sender is not Button btn) return;

		var input = btn.CommandParameter as string;
		if (string.IsNullOrEmpty(input) || input.Length != 1) return;

		char ch = input[0];

		// Apply shift mapping if needed
		char finalChar = Shift ? ApplyShiftForPunctuation(ch) : ch;

		// This works on the shifted character because the table lists both forms of a key under
		// one code, so ';' and ':' both give 0xBA. A character not in the table gives 0, and 0 is
		// still sent.
		int vk = MapPunctuationToVk(finalChar);

		HandleKeyPressed(vk, finalChar.ToString());
	}


    // --- Special keys with hex VK codes ---
    private void OnSpecialClicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;

        var cmd = btn.CommandParameter as string;
        if (cmd != null)
        {
            // The parameter is read as hexadecimal, so "0D" gives 13. A string that is not valid
            // hex throws FormatException.
            int vk = Convert.ToInt32(cmd, 16);
            HandleKeyPressed(vk, null);
        }
    }
	
	
	// --- Modifier keys ---
	private void OnModifierClicked(object sender, EventArgs e)
	{
		if (sender is not ToggleButton tb) return;

		// A null parameter becomes an empty string, which SendModifierVk maps to no key.
		string mod = tb.CommandParameter?.ToString() ?? "";
		bool isOn = tb.IsToggled;

		// Send Shift/Ctrl/Alt key down or up with the toggle state
		SendModifierVk(mod, isOn);

		// Update key labels when Shift changes
		if (tb == ShiftKey || mod == "Shift")
			UpdateKeyLabels();
	}


	/// <summary>
	/// As async void, this returns to OnModifierClicked at its first await. The labels may
	/// therefore update before the send completes, and a failed send cannot be caught by the
	/// caller.
	/// </summary>
	private async void SendModifierVk(string modifier, bool isOn)
	{
		int vk = modifier switch
		{
			"Shift" => VK_SHIFT,     // 0x10
			"Ctrl"  => VK_CONTROL,   // 0x11
			"Alt"   => VK_ALT,       // 0x12
			_       => 0
		};

		// The code is 0 when the modifier name is unknown.
		if (vk == 0 || string.IsNullOrEmpty(RemoteID)) return;

		using var client = new BrivoZoWebServiceClient();
		await client.SendKeyUpOrDown(RemoteID, vk, isOn);
	}


    // --- Send VK code to server ---
    private async void HandleKeyPressed(int vkCode, string? text)
    {
        using BrivoZoWebServiceClient client = new BrivoZoWebServiceClient();
        // Only the key code is sent. The click handlers do not wait for this, so presses made in
        // quick succession can be in flight together.
        await client.SendKeyPress(RemoteID, vkCode);
    }

    // --- Update letter / number / punctuation labels for shift ---
    private void UpdateKeyLabels()
    {
        // Only buttons one level inside a Layout child of KeyboardGrid are visited. Buttons placed
        // directly in the grid, or nested deeper, keep their labels.
        foreach (var rowView in KeyboardGrid.Children)
        {
            if (rowView is Layout row)
            {
                foreach (var child in row.Children)
                {
                    if (child is Button b)
                        UpdateButtonLabel(b);
                }
            }
        }
    }

	private void UpdateButtonLabel(Button btn)
	{
		// Modifier buttons keep their own labels.
		if (btn == ShiftKey || btn == CtrlKey || btn == AltKey)
			return;

		var cp = btn.CommandParameter as string;
		if (string.IsNullOrEmpty(cp) || cp.Length != 1)
			return;

		char c = cp[0];

		if (char.IsLetter(c))
		{
			btn.Text = Shift
				? char.ToUpperInvariant(c).ToString()
				: char.ToLowerInvariant(c).ToString();
			return;
		}

		if (char.IsDigit(c))
		{
			// Numbers → punctuation when shifted
			btn.Text = Shift
				? ApplyShiftForPunctuation(c).ToString()
				: c.ToString();
			return;
		}

		// Punctuation
		btn.Text = Shift
			? ApplyShiftForPunctuation(c).ToString()
			: c.ToString();
	}



    // --- Map characters and punctuation to VK codes ---
    private static int MapCharToVk(char ch)
    {
        if (char.IsLetter(ch))
            return char.ToUpperInvariant(ch);

        if (ch >= '0' && ch <= '9')
            return ch;

        return MapPunctuationToVk(ch);
    }

    private static int MapPunctuationToVk(char ch)
    {
        // Both characters printed on one physical key share its VK code. Anything not listed
        // returns 0.
        return ch switch
        {
            // unshifted
            ' ' => 0x20,
            ';' => 0xBA,
            '=' => 0xBB,
            ',' => 0xBC,
            '-' => 0xBD,
            '.' => 0xBE,
            '/' => 0xBF,
            '`' => 0xC0,
            '[' => 0xDB,
            '\\' => 0xDC,
            ']' => 0xDD,
            '\'' => 0xDE,

            // shifted
            ':' => 0xBA,
            '+' => 0xBB,
            '<' => 0xBC,
            '_' => 0xBD,
            '>' => 0xBE,
            '?' => 0xBF,
            '~' => 0xC0,
            '{' => 0xDB,
            '|' => 0xDC,
            '}' => 0xDD,
            '"' => 0xDE,

            _ => 0
        };
    }

    // --- Apply Shift to punctuation or numbers ---
    private static char ApplyShiftForPunctuation(char ch)
    {
        // Gives the US-layout shifted character for each listed key. Any other character is
        // returned unchanged.
        return ch switch
        {
            '1' => '!',
            '2' => '@',
            '3' => '#',
            '4' => '$',
            '5' => '%',
            '6' => '^',
            '7' => '&',
            '8' => '*',
            '9' => '(',
            '0' => ')',
            '-' => '_',
            '=' => '+',
            '[' => '{',
            ']' => '}',
            '\\' => '|',
            ';' => ':',
            '\'' => '"',
            ',' => '<',
            '.' => '>',
            '/' => '?',
            '`' => '~',
            _ => ch
        };
    }

    // --- Optional: set font size dynamically ---
    public void SetFontSize(double size)
    {
        // Reaches the same buttons, at the same depth, as UpdateKeyLabels.
        foreach (var child in KeyboardGrid.Children)
        {
            if (child is Layout layout)
            {
                foreach (var inner in layout.Children)
                {
                    if (inner is Button btn)
                        btn.FontSize = size;
                }
            }
        }
    }




    // --- Optional: helper to reset all modifier keys to false ---
	public async void EnsureModifierKeysAreReleased()
	{
		// One client releases up to three keys in turn: Shift, then Alt, then Ctrl.
		using var client = new BrivoZoWebServiceClient();

		if (Shift)
		{
			await client.SendKeyUpOrDown(RemoteID, VK_SHIFT, false);
			// The button is cleared only after its key-up has been sent. Labels are refreshed only
			// when Shift was held.
			ShiftKey.Set(false);
			UpdateKeyLabels();
		}

		if (Alt)
		{
			await client.SendKeyUpOrDown(RemoteID, VK_ALT, false);
			AltKey.Set(false);
		}

		if (Ctrl)
		{
			await client.SendKeyUpOrDown(RemoteID, VK_CONTROL, false);
			CtrlKey.Set(false);
		}
	}

}
