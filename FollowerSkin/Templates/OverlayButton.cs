using System.Windows;
using System.Windows.Controls;
using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// A toolbar button: ButtonType 0 noise reduction, 1 output mode, 2 SSP, 3 EQ. It shows its
    /// name and, in bold beneath it, the value of its kind that it is given; -1 shows the name
    /// alone.
    /// </summary>
    public class OverlayButton : Button
    {
        static readonly string[] Names = { "NR", "Mode", "SSP", "EQ" };
        int buttonType = 3, mode = -1, ibnr = -1, ssp = -1;

        public OverlayButton()
        {
            Show();
        }

        public int ButtonType { get { return buttonType; } set { buttonType = value; Show(); } }
        public int Mode { get { return mode; } set { mode = value; Show(); } }
        public int Ibnr { get { return ibnr; } set { ibnr = value; Show(); } }
        public int Ssp { get { return ssp; } set { ssp = value; Show(); } }

        /// <summary>
        /// SSP works on the internal microphone only, so the button is usable with that alone.
        /// </summary>
        public void MicPlugStatusChanged(MicValues mic)
        {
            IsEnabled = mic == MicValues.Internal;
        }

        void Show()
        {
            string text = null;
            if (buttonType == 0 && ibnr >= 0)
                text = (ibnr & (int)IbnrValues.ThisCallOn) != 0 ? "On" : "Off";
            else if (buttonType == 1 && mode >= 0)
                text = Label(ChoicePanel.ModeLabels, mode);
            else if (buttonType == 2 && ssp >= 0)
                text = Label(ChoicePanel.SspLabels, ssp);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = Names[buttonType], HorizontalAlignment = HorizontalAlignment.Center });
            if (text != null)
                panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            Content = panel;
        }

        static string Label(string[] labels, int value)
        {
            value &= ~GlobalDefinitions.OutputOvrdBit;
            return value < labels.Length ? labels[value] : value.ToString();
        }
    }
}
