// Stand-in for the game server (not the real server): one TCP client, through handshake, registration or recovery, and frames.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking;

namespace Server
{

    sealed class Connection
    {
        const int BufferSize = 250000, GreetingLength = 216;
        readonly StandInServer server;
        readonly Socket socket;
        readonly WebSocketParser parser;
        readonly MemoryWorker rx = new MemoryWorker(BufferSize), tx = new MemoryWorker(BufferSize);
        readonly BlockingCollection<byte[]> outbox = new BlockingCollection<byte[]>();
        readonly object sendLock = new object();
        KRIJ256Key rxKey, txKey;
        public readonly ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
        public int SessionId;
        public string Hash;
        public bool Recovered;
        public volatile bool Closed, GotClose;

        public Connection(StandInServer server, Socket socket)
        {
            this.server = server;
            this.socket = socket;
            parser = new WebSocketParser(BufferSize, w => { lock (sendLock) parser.SendWebSocketPONG(socket, false); }, w => { }, w => GotClose = true);
            new Thread(Run) { IsBackground = true, Name = "server-conn" }.Start();
        }

        public void Send(byte[] message)
        {
            if (!Closed) Post(message);
        }

        // With a close frame (88 00) once the session is up; otherwise the socket just shuts.
        public void Close(bool frame)
        {
            if (frame && txKey != null && !Closed) Post(new byte[0]);
            else Shut();
        }

        void Post(byte[] message)
        {
            try
            {
                outbox.Add(message);
            }
            catch (InvalidOperationException)
            {
            }
        }

        void Shut()
        {
            Closed = true;
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            socket.Close();
        }

        void Run()
        {
            try
            {
                Handshake();
                if (!Register())
                {
                    Shut();
                    return;
                }
                new Thread(WriteLoop) { IsBackground = true, Name = "server-send" }.Start();
                server.Attached.Enqueue(this);
                while (!Closed && !GotClose)
                {
                    if (!Receive()) continue;
                    rx.DecryptMain(0, rx.Seek, rxKey);
                    Inbox.Enqueue(rx.CopyFromMainToNewArray(0, rx.Seek));
                }
                if (GotClose) server.Say("session " + SessionId + " sent a close frame");
            }
            catch (Exception e)
            {
                if (!Closed) server.Say("session " + SessionId + " connection lost: " + e.Message);
            }
            // Before the session is up no write loop runs to shut the socket (a greeting that fails to decrypt).
            if (txKey == null) Shut();
            Closed = true;
            Post(null);
        }

        bool Receive()
        {
            rx.ResetSeeks();
            return parser.Receive(socket, rx);
        }

        void Handshake()
        {
            int n = 0;
            while (!Encoding.ASCII.GetString(rx.Buffer, 0, n).Contains("\r\n\r\n"))
            {
                int r = socket.Receive(rx.Buffer, n, 4096 - n, SocketFlags.None);
                if (r == 0) throw new Exception("closed during the handshake");
                n += r;
            }
            rx.SetSeek(n);
            WebSockets.MakeWebSocketHandshakeResponse(rx);
            socket.Send(rx.Buffer, 0, rx.Seek, SocketFlags.None);
            server.Say("websocket handshake answered (" + rx.Seek + " bytes)");
        }

        // The greeting (new session or recovery), the server's reply, then the client's "ACK-" + session id.
        bool Register()
        {
            var reg = new KRIJ256Key(server.RegKey);
            if (!Receive()) return false;
            rx.AssignPrivateKeyBasedOnOther(reg);
            if (!NetHelper.ValidateWelcomeMessage(rx, 0, rx.Seek, out bool recovery))
            {
                server.Say("greeting rejected (wrong registration key/IV or markers)");
                return false;
            }
            tx.ResetSeeks();
            if (recovery)
            {
                Hash = Encoding.ASCII.GetString(rx.CopyFromMainToNewArray(8 * 20, 16));
                if (!server.Recoverable.TryGetValue(Hash, out Connection old))
                {
                    server.Say("recovery request for unknown session hash " + Hash);
                    return false;
                }
                SessionId = old.SessionId;
                rxKey = new KRIJ256Key(old.rxKey);
                WriteAck(tx);
                tx.EncryptMain(0, 8, rxKey);
            }
            else
            {
                SessionId = server.NewSessionId();
                Hash = NetHelper.GenerateSessionHash(16);
                tx.Write((byte)159);
                tx.Write(SessionId);
                tx.CopyToMain(Encoding.ASCII.GetBytes(Hash), 0, 16);
                tx.RandomBytesForMain(GreetingLength - 20);
                rxKey = new KRIJ256Key(tx, 21);
                tx.XORMainWithInner64bitKey(0, GreetingLength - 8);
                tx.EncryptMain(0, GreetingLength, reg);
            }
            parser.Send(socket, tx, false);
            if (!Receive()) return false;
            rx.DecryptMain(0, rx.Seek, rxKey);
            if (!IsAck(rx))
            {
                server.Say("session " + SessionId + ": the ACK does not match");
                return false;
            }
            txKey = new KRIJ256Key(rxKey);
            Recovered = recovery;
            server.Recoverable[Hash] = this;
            server.Say("session " + SessionId + (recovery ? " recovered with its old session key" : " registered (hash " + Hash + "), ACK checked"));
            return true;
        }

        void WriteAck(MemoryWorker w)
        {
            foreach (char c in "ACK-") w.Write((byte)c);
            w.Write(SessionId);
        }

        bool IsAck(MemoryWorker w)
        {
            if (w.Seek != 8) return false;
            w.SetSeek(0);
            return w.ReadByte() == 'A' && w.ReadByte() == 'C' && w.ReadByte() == 'K' && w.ReadByte() == '-' && w.ReadInt32() == SessionId;
        }

        void WriteLoop()
        {
            try
            {
                foreach (byte[] m in outbox.GetConsumingEnumerable())
                {
                    if (m == null || Closed) break;
                    lock (sendLock)
                    {
                        if (m.Length == 0)
                        {
                            parser.SendWebSocketClose(socket, false);
                            break;
                        }
                        tx.ResetSeeks();
                        tx.CopyToMain(m, 0, m.Length);
                        tx.EncryptMain(0, m.Length, txKey);
                        if (!parser.Send(socket, tx, false)) server.Say("session " + SessionId + ": send timed out");
                    }
                }
            }
            catch (Exception e)
            {
                if (!Closed) server.Say("session " + SessionId + " send failed: " + e.Message);
            }
            Shut();
        }
    }
}
