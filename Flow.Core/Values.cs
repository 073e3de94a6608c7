using System;
using System.ComponentModel;

namespace Flow.Core
{
    /// <summary>Output modes stored in ModeStatus.</summary>
    public enum OutputModeValues { Bypass, MovieMode, Music, Voice, Gaming }

    /// <summary>Speech signal processing modes stored in SspStatus.</summary>
    public enum SspValues { Asr, OnOff, MultiAngle, Hybrid, VoiceRecognition, Bypass }

    /// <summary>
    /// Noise reduction stored in IbnrStatus: bit 0 turns it on for the current call and bit 1
    /// makes the choice last beyond it.
    /// </summary>
    [Flags]
    public enum IbnrValues { ThisCallOff = 0, ThisCallOn = 1, AlwaysOff = 2, AlwaysOn = 3 }

    /// <summary>Microphone in use, stored in MicStatus.</summary>
    public enum MicValues { None, Internal, External }

    /// <summary>Requests stored in UtilStatus; 0 means that no request is pending.</summary>
    public enum UtilValues { KillFollower = 1, AutoModeOff, AutoModeOn, VoipStreamClose, DolbyLaunch, BangOlufsenLaunch }

    public static class EnumExtensions
    {
        /// <summary>
        /// The text of the value's [Description], or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null :
                (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
