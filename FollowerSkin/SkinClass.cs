using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Flow.Core;
using Microsoft.Win32;

namespace FollowerSkin
{
    /// <summary>
    /// Resizes the overlay between the skin's heights and carries the values that the user picks
    /// on the Templates panels to the setters that the window hands in.
    /// </summary>
    public class SkinClass
    {
        public delegate void SetOutputModeDelegate(OutputModeValues newMode);
        public delegate void SetSspModeDelegate(SspValues newMode);
        public delegate void SetIbnrModeDelegate(IbnrValues newMode, bool click);
        public delegate void AnimationCompletedDelegate(bool expand);

        public static SetOutputModeDelegate SetOutputMode;
        public static SetSspModeDelegate SetSspMode;
        public static SetIbnrModeDelegate SetIbnrMode;
        public static AnimationCompletedDelegate AnimationCompleted;

        /// <summary>
        /// The skin resizes the window that holds the border it is given, and every kind of
        /// application (appType) gets the same skin.
        /// </summary>
        public SkinClass(Window window, int appType)
        {
        }

        /// <summary>
        /// Grows the overlay from IntAppHeightMin to IntAppHeightMax and returns the new height.
        /// </summary>
        public int ExpandFollower(Border border, Image image, bool maximized)
        {
            return Resize(border, image, maximized, true);
        }

        /// <summary>
        /// Shrinks the overlay from IntAppHeightMax to IntAppHeightMin and returns the new height.
        /// </summary>
        public int ContractFollower(Border border, Image image, bool maximized)
        {
            return Resize(border, image, maximized, false);
        }

        /// <summary>
        /// The window keeps the larger height while the border and image animate, then takes the
        /// new height, which they fill again. Over a maximized window the overlay moves at once,
        /// so it also changes size at once.
        /// </summary>
        int Resize(Border border, Image image, bool maximized, bool expand)
        {
            int min = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMin"));
            int max = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
            int from = expand ? min : max, to = expand ? max : min;

            var window = Window.GetWindow(border);
            window.Height = max;
            var animation = new DoubleAnimation(from, to, maximized ? TimeSpan.Zero : TimeSpan.FromMilliseconds(250));
            animation.Completed += (s, e) =>
            {
                window.Height = to;
                border.BeginAnimation(FrameworkElement.HeightProperty, null);
                image.BeginAnimation(FrameworkElement.HeightProperty, null);
                AnimationCompleted?.Invoke(expand);
            };
            border.BeginAnimation(FrameworkElement.HeightProperty, animation);
            image.BeginAnimation(FrameworkElement.HeightProperty, animation);
            return to;
        }

        /// <summary>
        /// Applies a value picked on a panel, by the name of the registry value it belongs to.
        /// The window's SetOutputMode only keeps the mode, so the mode is written here.
        /// </summary>
        public static void Pick(string valueName, int value)
        {
            switch (valueName)
            {
                case "ModeStatus":
                    RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, valueName,
                        value | GlobalDefinitions.OutputOvrdBit);
                    SetOutputMode?.Invoke((OutputModeValues)value);
                    break;
                case "SspStatus":
                    SetSspMode?.Invoke((SspValues)value);
                    break;
                case "IbnrStatus":
                    SetIbnrMode?.Invoke((IbnrValues)value, true);
                    break;
            }
        }
    }
}
