/*
 * Hides the soft keyboard of a view's window. A null view does nothing, and a missing input method
 * service is skipped.
 */
using Android.Content;
using Android.Views.InputMethods;

namespace BrivoZo
{
    public static class KeyboardHelper
    {
        public static void HideKeyboard(global::Android.Views.View view)
        {
            if (view == null)
                return;
            var imm = (InputMethodManager)view.Context.GetSystemService(Context.InputMethodService);
            imm?.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
        }
    }
}
