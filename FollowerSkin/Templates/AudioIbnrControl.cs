using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// Noise reduction on or off, as a lasting choice.
    /// </summary>
    public class AudioIbnrControl : ChoicePanel
    {
        public AudioIbnrControl() : base("IbnrStatus",
            ("On", (int)IbnrValues.AlwaysOn), ("Off", (int)IbnrValues.AlwaysOff))
        {
        }

        /// <summary>
        /// Checks On while noise reduction is on for the current call, else Off.
        /// </summary>
        public void SetControlIbnr()
        {
            ShowStored(value => (value & (int)IbnrValues.ThisCallOn) != 0 ? (int)IbnrValues.AlwaysOn : (int)IbnrValues.AlwaysOff);
        }
    }
}
