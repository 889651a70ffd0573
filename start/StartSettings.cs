using System;

namespace Start
{
    /// <summary>
    /// The scene values that come from settings: the node gateway address and the registration key and IV.
    /// The server stand-in takes the same options with the same defaults.
    /// </summary>
    public sealed class StartSettings
    {
        public const int DefaultHttpPort = 8080;
        public const string DefaultKey = "0123456789ABCDEF0123456789ABCDEF";
        public const string DefaultIV = "FEDCBA9876543210FEDCBA9876543210";

        public string Node = "127.0.0.1:" + DefaultHttpPort;
        public string RegistrationKey = DefaultKey;
        public string RegistrationIV = DefaultIV;

        public static StartSettings FromArgs(string[] args)
        {
            var settings = new StartSettings();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--http-port": settings.Node = "127.0.0.1:" + int.Parse(args[i + 1]); break;
                    case "--key": settings.RegistrationKey = args[i + 1]; break;
                    case "--iv": settings.RegistrationIV = args[i + 1]; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return settings;
        }
    }
}
