using System;
using System.Linq;
using System.Windows.Controls;
using Flow.Core;
using Microsoft.Win32;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// A column of choices for one value under GlobalDefinitions.AppSyncKey. A click by the user
    /// applies its choice through SkinClass.Pick; showing the stored value checks a choice
    /// without a click, so nothing is written back.
    /// </summary>
    public abstract class ChoicePanel : UserControl
    {
        internal static readonly string[] ModeLabels = { "Bypass", "Movie", "Music", "Voice", "Game" };
        internal static readonly string[] SspLabels =
            { "Speech Recognition", "Only My Voice", "Multi Angle", "Conference", "Voice Recognition", "Bypass" };

        readonly string valueName;
        protected readonly StackPanel Choices = new StackPanel();

        protected ChoicePanel(string valueName, params (string text, int value)[] choices)
        {
            this.valueName = valueName;
            foreach (var (text, value) in choices)
            {
                var choice = new RadioButton { Content = text, Tag = value, GroupName = valueName };
                choice.Click += (s, e) => SkinClass.Pick(valueName, value);
                Choices.Children.Add(choice);
            }
            Content = Choices;
        }

        /// <summary>
        /// Checks the choice for the stored value; toChoice turns the value, without the override
        /// bit, into a choice's value. A missing value checks none.
        /// </summary>
        protected void ShowStored(Func<int, int> toChoice)
        {
            int stored = 0;
            bool found = RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, valueName, ref stored);
            int value = toChoice(stored & ~GlobalDefinitions.OutputOvrdBit);
            foreach (var choice in Choices.Children.OfType<RadioButton>())
                choice.IsChecked = found && (int)choice.Tag == value;
        }
    }
}
