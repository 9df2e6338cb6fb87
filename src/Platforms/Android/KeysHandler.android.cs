using Android.AccessibilityServices;
using Microsoft.Maui.Controls;


namespace BrivoZo.Platforms.Android
{
    /// <summary>
    /// Maps key codes from the remote keyboard to phone actions. Modifier state is kept by the
    /// caller through ref flags, so one set of flags must be passed to both methods for a session.
    /// </summary>
    static public class KeysHandler
    {
        /// <summary>
        /// Key codes follow Windows virtual-key numbering, for example Escape 27, Tab 9 and the F1
        /// to F12 range 112 to 123. The remote side has to send these values.
        /// </summary>
        private const int KEYS_CODES_ESCAPE = 27;
        private const int KEYS_CODES_TAB = 9;
        private const int KEYS_CODES_HOME = 36;
        private const int KEYS_CODES_PRINT_SCREEN = 44, KEYS_CODES_ARROW_LEFT = 37, KEYS_CODES_ARROW_UP = 38, KEYS_CODES_ARROW_RIGHT = 39, KEYS_CODES_ARROW_DOWN = 40, KEYS_CODES_SPACE = 32, KEYS_CODES_F1 = 112, KEYS_CODES_F2 = 113, KEYS_CODES_F3 = 114, KEYS_CODES_F4 = 115, KEYS_CODES_F5 = 116, KEYS_CODES_F6 = 117, KEYS_CODES_F7 = 118, KEYS_CODES_F8 = 119;
        private const int KEYS_CODES_F9 = 120, KEYS_CODES_F10 = 121, KEYS_CODES_F11 = 122, KEYS_CODES_F12 = 123;
        private const int VK_SHIFT = 16, VK_CONTROL = 17, VK_ALT = 18, VK_LSHIFT = 160, VK_RSHIFT = 161, VK_LCONTROL = 162, VK_RCONTROL = 163, VK_LALT = 164, VK_RALT = 165;

        /// <summary>
        /// Only records modifier presses. Every other key is ignored on key down, so system actions
        /// fire once, on release.
        /// </summary>
        static public void HandleKeyDown(int KeyCode, ref bool KeyIsDown_Ctrl, ref bool KeyIsDown_Alt, ref bool KeyIsDown_Shift)
        {
            // Generic, left and right variants share one flag. Pressing left and right Ctrl
            // together and releasing one clears the flag while the other is still held.
            switch (KeyCode)
            {
                case VK_RCONTROL:
                case VK_LCONTROL:
                case VK_CONTROL:
                    KeyIsDown_Ctrl = true;
                    break;

                case VK_RALT:
                case VK_LALT:
                case VK_ALT:
                    KeyIsDown_Alt = true;
                    break;

                case VK_RSHIFT:
                case VK_LSHIFT:
                case VK_SHIFT:
                    KeyIsDown_Shift = true;
                    break;
            }

        }

        /// <summary>
        /// Clears modifier flags and triggers the mapped global action. Unknown codes do nothing.
        /// Modifier flags are not consulted here, so Ctrl+Tab acts the same as Tab.
        /// </summary>
        static public void HandleKeyUp(int KeyCode, ref bool KeyIsDown_Ctrl, ref bool KeyIsDown_Alt, ref bool KeyIsDown_Shift)
        {
            switch (KeyCode)
            {
                case VK_RCONTROL:
                case VK_LCONTROL:
                case VK_CONTROL:
                    KeyIsDown_Ctrl = false;
                    break;

                case VK_RALT:
                case VK_LALT:
                case VK_ALT:
                    KeyIsDown_Alt = false;
                    break;

                case VK_RSHIFT:
                case VK_LSHIFT:
                case VK_SHIFT:
                    KeyIsDown_Shift = false;
                    break;
                // Each action checks TapService.Instance, because it is null while the
                // accessibility service is not connected. The key is then dropped without an
                // error.
                case KEYS_CODES_ESCAPE:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.Back);
                    break;
                case KEYS_CODES_TAB:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.Recents);
                    break;
                case KEYS_CODES_HOME:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.Home);
                    break;
                // Arrow keys map to the Dpad global actions, which exist only on newer Android
                // versions. Older devices may ignore them.
                case KEYS_CODES_ARROW_DOWN:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.DpadDown);
                    break;
                case KEYS_CODES_ARROW_UP:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.DpadUp);
                    break;
                case KEYS_CODES_ARROW_LEFT:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.DpadLeft);
                    break;
                case KEYS_CODES_ARROW_RIGHT:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.DpadRight);
                    break;
                case KEYS_CODES_SPACE:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.MediaPlayPause);
                    break;
                case KEYS_CODES_PRINT_SCREEN:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.TakeScreenshot);
                    break;
                case KEYS_CODES_F1:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.Menu);
                    break;
                case KEYS_CODES_F2:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.Notifications);
                    break;
                case KEYS_CODES_F3:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.PowerDialog);
                    break;
                case KEYS_CODES_F4:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.QuickSettings);
                    break;
                case KEYS_CODES_F5:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.ToggleSplitScreen);
                    break;
                case KEYS_CODES_F6:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.DismissNotificationShade);
                    break;
                case KEYS_CODES_F7:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.AccessibilityAllApps);
                    break;
                case KEYS_CODES_F8:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.AccessibilityButton);
                    break;
                case KEYS_CODES_F9:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.AccessibilityButtonChooser);
                    break;
                case KEYS_CODES_F10:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.AccessibilityShortcut);
                    break;
                case KEYS_CODES_F11:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.KeycodeHeadsethook);
                    break;
                // F12 locks the screen, which can end the remote session's view of the phone until
                // someone unlocks it.
                case KEYS_CODES_F12:
                    if (TapService.Instance != null)
                        TapService.Instance.PerformGlobalAction(GlobalAction.LockScreen);
                    break;
            }

        }







    }
}
