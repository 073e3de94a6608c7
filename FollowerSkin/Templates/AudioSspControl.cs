using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// Speech signal processing choices; they work on the internal microphone only.
    /// </summary>
    public class AudioSspControl : ChoicePanel
    {
        public AudioSspControl() : base("SspStatus",
            (SspLabels[0], (int)SspValues.Asr), (SspLabels[1], (int)SspValues.OnOff),
            (SspLabels[2], (int)SspValues.MultiAngle), (SspLabels[3], (int)SspValues.Hybrid),
            (SspLabels[4], (int)SspValues.VoiceRecognition), (SspLabels[5], (int)SspValues.Bypass))
        {
        }

        public void SetControlSsp()
        {
            ShowStored(value => value);
        }

        public void MicPlugStatusChanged(MicValues mic)
        {
            Choices.IsEnabled = mic == MicValues.Internal;
        }
    }
}
