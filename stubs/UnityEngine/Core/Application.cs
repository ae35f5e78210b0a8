// Stand-in for Unity's engine: Application, RuntimePlatform and SystemInfo, set by the host.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

    public static class Application
    {
        private static string dataPath;

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform { get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; } }
        public static bool isEditor { get { return platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor; } }
        public static bool isPlaying { get { return true; } }
        public static SystemLanguage systemLanguage { get; set; } = MachineLanguage();

        /// A folder the host can set; by default a folder under the system's temp folder.
        public static string persistentDataPath
        {
            get
            {
                if (dataPath == null) dataPath = Path.Combine(Path.GetTempPath(), "unity-standin-data");
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
            set { dataPath = value; }
        }

        public static void Quit() { Engine.QuitRequested = true; }

        // The machine's language (LC_ALL, LC_MESSAGES or LANG); the C locale counts as English.
        private static SystemLanguage MachineLanguage()
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            while (!culture.Parent.Equals(CultureInfo.InvariantCulture)) culture = culture.Parent;
            if (culture.Equals(CultureInfo.InvariantCulture)) return SystemLanguage.English;
            return Enum.TryParse(culture.EnglishName, out SystemLanguage language) ? language : SystemLanguage.Unknown;
        }
    }

    public static class SystemInfo
    {
        public static bool supportsImageEffects { get; set; } = true;
    }
}
