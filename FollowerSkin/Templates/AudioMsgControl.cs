using System.Windows;
using System.Windows.Controls;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// A note on the overlay with a close button, which calls CloseMsgWindow.
    /// </summary>
    public class AudioMsgControl : UserControl
    {
        public delegate void CloseMsgWindowDelegate();
        public CloseMsgWindowDelegate CloseMsgWindow;

        public AudioMsgControl()
        {
            var close = new Button { Content = "\u2715", HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (s, e) => CloseMsgWindow?.Invoke();
            var panel = new DockPanel();
            DockPanel.SetDock(close, Dock.Top);
            panel.Children.Add(close);
            panel.Children.Add(new TextBlock
            {
                Text = "The buttons above set the audio of this application.",
                TextWrapping = TextWrapping.Wrap
            });
            Content = panel;
        }
    }
}
