using System.Windows;
using System.Windows.Controls;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// A small button at the overlay's top right corner.
    /// </summary>
    public class ExpandButton : Button
    {
        public ExpandButton()
        {
            Content = "\u2195";
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
        }
    }
}
