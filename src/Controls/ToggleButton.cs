/*
 * A button that flips its own on/off state on each click and repaints its background to match; Set
 * forces a given state instead of flipping it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrivoZo.Controls
{
    public class ToggleButton : Button
    {
        public bool IsToggled { get; private set; }

        public ToggleButton()
        {
            Clicked += (s, e) =>
            {
                Toggle();
            };

            // Paints the off-state color at construction, so the button looks untoggled before any
            // click.
            UpdateVisual();
        }


        public void Toggle()
        {
            IsToggled = !IsToggled;
            UpdateVisual();
        }

        public void Set(bool value)
        {
            IsToggled = value;
            UpdateVisual();
        }

        private void UpdateVisual()
        {
            BackgroundColor = IsToggled
                ? Color.FromArgb("#2E7D32")
                : Color.FromArgb("#444");
        }
    }
}
