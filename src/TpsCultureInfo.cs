using System.Globalization;

namespace DRAVEVIO.Robotics.Tps.Globalization
{
    public static class TpsCultureInfo
    {
        /// <summary>
        /// The two-letter code of the current UI language.
        /// </summary>
        public static string GetLanguage()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }
    }
}
