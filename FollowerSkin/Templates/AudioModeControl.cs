using System.Windows;
using System.Windows.Controls;
using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// Output mode choices, and a line that shows while the service chooses the mode itself.
    /// </summary>
    public class AudioModeControl : ChoicePanel
    {
        readonly TextBlock autoMode = new TextBlock { Text = "Auto mode", Visibility = Visibility.Collapsed };

        public AudioModeControl() : base("ModeStatus",
            (ModeLabels[1], (int)OutputModeValues.MovieMode), (ModeLabels[2], (int)OutputModeValues.Music),
            (ModeLabels[3], (int)OutputModeValues.Voice), (ModeLabels[4], (int)OutputModeValues.Gaming))
        {
            Choices.Children.Add(autoMode);
        }

        public void SetControlMode()
        {
            ShowStored(value => value);
        }

        public void SetAutoMode(bool on)
        {
            autoMode.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
