// Stand-in for the Unity engine (not Unity's code): log, application, player prefs, input and device info.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Line breaks are folded into " | " so each message prints as one console line, whereas
        /// Unity keeps multi-line messages as they are.
        /// </summary>
        static string Text(object m) { return m == null ? "Null" : m.ToString().Replace("\r", "").Replace("\n", " | "); }
        public static void Log(object message) { Console.Out.WriteLine(Text(message)); }
        public static void LogWarning(object message) { Console.Out.WriteLine("[Warning] " + Text(message)); }
        public static void LogError(object message) { Console.Out.WriteLine("[Error] " + Text(message)); }

        public static void LogException(Exception e)
        {
            string[] st = (e.StackTrace ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first three stack frames are printed, unlike Unity, which logs the whole
            // trace.
            string where = st.Length == 0 ? "" : " |" + string.Join(" |", st, 0, Math.Min(3, st.Length)).Replace("\r", "");
            Console.Out.WriteLine("[Exception] " + e.GetType().FullName + ": " + e.Message + where);
        }
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                // The folder comes from the GAME_DATA_DIR variable, or else a data folder under
                // the working directory, and is created on each read, rather than being Unity's
                // fixed per-platform location.
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                dir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? Path.Combine(Directory.GetCurrentDirectory(), "data") : dir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            StandIn.SendAll("OnApplicationQuit", null);
            PlayerPrefs.Save();
            StandIn.QuitRequested = true;
        }

        /// <summary>
        /// Only prints the URL, while Unity opens it in the system browser or handler.
        /// </summary>
        public static void OpenURL(string url) { Console.Out.WriteLine("OpenURL " + url); }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_File;

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values == null || s_File != Path.Combine(Application.persistentDataPath, "playerprefs.txt")) Load();
                return s_Values;
            }
        }

        // One key a line: type (i, f, s), tab, escaped key, tab, escaped value.
        internal static void Load()
        {
            s_File = Path.Combine(Application.persistentDataPath, "playerprefs.txt");
            s_Values = new Dictionary<string, object>();
            if (!File.Exists(s_File)) return;
            foreach (string line in File.ReadAllLines(s_File, Encoding.UTF8))
            {
                string[] p = line.Split('\t');
                if (p.Length != 3) continue;
                string key = Unescape(p[1]), v = Unescape(p[2]);
                if (p[0] == "i") s_Values[key] = int.Parse(v, CultureInfo.InvariantCulture);
                else if (p[0] == "f") s_Values[key] = float.Parse(v, CultureInfo.InvariantCulture);
                else s_Values[key] = v;
            }
        }

        public static void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in Values)
            {
                string type = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(v)).Append('\n');
            }
            File.WriteAllText(s_File, sb.ToString(), new UTF8Encoding(false));
        }

        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

        static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static T Get<T>(string key, T defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is T t ? t : defaultValue;
        }

        /// <summary>
        /// Every set writes the whole file at once, whereas Unity keeps changes in memory until
        /// Save is called or the application quits.
        /// </summary>
        static void Set(string key, object value)
        {
            Values[key] = value;
            Save();
        }

        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
    }

    public sealed class Gyroscope
    {
        internal Vector3 m_Gravity = new Vector3(0f, 0f, -1f);
        public bool enabled { get; set; }
        public Vector3 gravity { get { return enabled ? m_Gravity : Vector3.zero; } }
    }

    public static class Input
    {
        internal static Gyroscope s_Gyro = new Gyroscope();
        internal static HashSet<KeyCode> s_Fed = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        internal static Vector3 s_Mouse;

        public static Gyroscope gyro { get { return s_Gyro; } }
        public static Vector3 mousePosition { get { return s_Mouse; } }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }

        internal static void NextFrame()
        {
            HashSet<KeyCode> d = s_Down;
            s_Down = s_Fed;
            s_Fed = d;
            s_Fed.Clear();
        }

        internal static void Clear()
        {
            s_Gyro = new Gyroscope();
            s_Fed.Clear();
            s_Down.Clear();
            s_Mouse = Vector3.zero;
        }
    }

    public static class Handheld
    {
        public static void Vibrate() { Console.Out.WriteLine("Vibrate"); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 until SetResolution, which also ignores its fullscreen flag, while
        /// Unity reports the real screen or window size.
        /// </summary>
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed values, whereas Unity reports the actual device, with batteryLevel -1
        /// where it is unknown.
        /// </summary>
        public static bool supportsGyroscope { get { return true; } }
        public static float batteryLevel { get { return 1f; } }
        public static string deviceModel { get { return "Stand-in device"; } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }

        public static string deviceUniqueIdentifier
        {
            get
            {
                string f = Path.Combine(Application.persistentDataPath, "device-id.txt");
                if (File.Exists(f)) return File.ReadAllText(f).Trim();
                string id = Guid.NewGuid().ToString("N");
                File.WriteAllText(f, id);
                return id;
            }
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
