using System.Globalization;
using System.Threading;

namespace Flow.Core.Localization
{
    /// <summary>String families of the skins.</summary>
    public enum LangValues { Evritra, Torritix, HP }

    public class SetLocalization
    {
        /// <summary>
        /// Makes culture the UI culture of the calling thread. lang names the skin's string
        /// family; every family uses the same strings here.
        /// </summary>
        public void SetLocale(string culture, int lang)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
        }
    }
}
