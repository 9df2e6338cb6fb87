using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrivoZo;

namespace BrivoZo;

public static class VisualElementExtensions
{
    public static Point GetAbsolutePosition(this VisualElement element)
    {
        // Start with the element's relative position
        var position = new Point(element.X, element.Y);

        // Traverse up the parent chain to accumulate offsets
        var parent = element.Parent;
        // Stops at the first parent that is not a VisualElement; e.g. an element at (10,5) inside
        // a layout at (20,30) yields (30,35).
        while (parent is VisualElement parentElement)
        {
            position.X += parentElement.X;
            position.Y += parentElement.Y;
            parent = parentElement.Parent;
        }

        return position;
    }
}
