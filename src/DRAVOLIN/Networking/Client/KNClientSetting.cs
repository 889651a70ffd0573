/*
 * Holds the server endpoint, the buffer size and the registration key for one client connection.
 * The constructor builds the IP endpoint and derives the key from a 32-character key and IV. It
 * throws if either check fails.
 */
using DRAVOLIN.Memory;
using System;
using System.Net;
using System.Text;

namespace DRAVOLIN.Networking.Client
{
    public sealed class KNClientSetting
    {
        public string remoteServerIP;
        public int remoteServerPORT;
        public int bufferSize;


        public IPEndPoint remoteServer;

        int connectionBufferSize = 65535;
        KRIJ256Key registrationKey;

        #region Properties
        public KRIJ256Key RegistrationKey => registrationKey;
        public int ConnectionBufferSize => connectionBufferSize;
        #endregion
        #region Constructing
        public KNClientSetting(string remoteServerIP, int remoteServerPORT, int bufferSize, string aEncryptKey, string aEncryptIV)
        {
            this.remoteServerIP = remoteServerIP;
            this.remoteServerPORT = remoteServerPORT;
            // IPAddress.Parse accepts only literal addresses, so a host name throws here.
            this.remoteServer = new IPEndPoint(IPAddress.Parse(remoteServerIP), remoteServerPORT);
            this.bufferSize = bufferSize;
            InitGreeterKey(aEncryptKey, aEncryptIV);
        }

        #endregion
        /// <summary>
        /// Replaces the stored IP, port and registration key, and runs the same length checks as
        /// the constructor.
        /// </summary>
        public void UpdateServerInfo(string remoteServerIP, int remoteServerPORT, string aEncryptKey, string aEncryptIV)
        {
            this.remoteServerIP = remoteServerIP;
            this.remoteServerPORT = remoteServerPORT;
            InitGreeterKey(aEncryptKey, aEncryptIV);
        }
        #region Private Methods
        void InitGreeterKey(string aEncryptKey, string aEncryptIV)
        {
            // The length is counted in characters. Encoding.ASCII then gives exactly 32 bytes,
            // with any non-ASCII character turned into '?'.
            if (aEncryptKey.Length != 32)
            {
                throw new Exception(Errors.NNC0002);
            }
            if (aEncryptIV.Length != 32)
            {
                throw new Exception(Errors.NNC0003);
            }
            registrationKey = new KRIJ256Key(Encoding.ASCII.GetBytes(aEncryptKey), Encoding.ASCII.GetBytes(aEncryptIV));
            aEncryptKey = null;
            aEncryptIV = null;
        }
        #endregion
    }
}
