using System;
using System.Collections.Generic;
using System.IO;

namespace FollowerSkin
{
    /// <summary>
    /// The skin's settings, read from SkinSettings.txt beside this assembly, and the brand flags
    /// that follow from its Brand setting.
    /// </summary>
    public static class SkinSettingsAccess
    {
        static Dictionary<string, string> settings = new Dictionary<string, string>();

        public static bool IsCallario { get; private set; }
        public static bool IsEvritra { get; private set; }
        public static bool IsTorritix { get; private set; }
        public static bool IsHP { get; private set; }
        public static bool IsHP2016 { get; private set; }
        public static bool IsHP2017 { get; private set; }
        public static bool IsHP2018 { get; private set; }

        public static void ReadSettings()
        {
            var read = new Dictionary<string, string>();
            string path = Path.Combine(Path.GetDirectoryName(typeof(SkinSettingsAccess).Assembly.Location), "SkinSettings.txt");
            foreach (string line in File.ReadAllLines(path))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && !line.StartsWith("#"))
                    read[pair[0].Trim()] = pair[1].Trim();
            }
            settings = read;

            string brand = GetResource("Brand") ?? string.Empty;
            IsCallario = brand == "Callario";
            IsEvritra = brand == "Evritra";
            IsTorritix = brand == "Torritix";
            IsHP2016 = brand == "HP2016";
            IsHP2017 = brand == "HP2017";
            IsHP2018 = brand == "HP2018";
            IsHP = brand.StartsWith("HP", StringComparison.Ordinal);
        }

        /// <summary>
        /// The setting's value, or null when the file has no such key.
        /// </summary>
        public static string GetResource(string key)
        {
            return settings.TryGetValue(key, out string value) ? value : null;
        }
    }
}
