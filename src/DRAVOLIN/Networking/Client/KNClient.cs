using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace DRAVOLIN.Networking.Client
{
    /*! \brief NN Client
    */
    public sealed class KNClient : KNClientBase
    {
        #region Locals
        /// <summary>
        /// Created anew on the listener thread for each connect attempt. The disconnect methods use
        /// this field from the caller's thread.
        /// </summary>
        Socket socket = null;

        Thread socketListenThread = null;

        readonly Stopwatch bStopWatch = new Stopwatch();

        readonly AsyncCallback OnSendDelegate;
        #endregion
        #region Main
        public KNClient(KNClientSetting setting):base(setting)
        {
            OnSendDelegate = OnSendCompleteResponse;
            InitTimers();
        }
        #region Parse websocket system messages
        protected override void OnWSPing(MemoryWorker worker)
        {
            webSocketParser.SendWebSocketPONG(socket, true);
            worker.Free(false);
        }
        protected override void OnWSPong(MemoryWorker worker)
        {
            worker.Free(false);
        }
        protected override void OnWSClose(MemoryWorker worker)
        {
            worker.Free(false);
            Disconnect(false);
        }
        #endregion
        /// <summary>
        /// Attempts to Connect to a remote Server specified in setting class.
        /// The parsed messages are automatically put in a pending messages queue (penders), while events
        /// are put directly into library events queue. They are checked and executed in CheckLibraryEvents()
        /// It is up to user to take the messages from the queue using ParsePendingMessages(), and put them into processing.
        /// </summary>
        /// <exception cref="Exception">throws when already connected</exception>
        /// <returns>true only if library finished initiating the socket... the user needs also to check isConnected property</returns>
        #region Connection
        public override bool Connect()
        {
            if (isConnected)
            {
                throw new Exception("already connected");
            }
            statTimer.Start();
            // start the connect in new thread
            socketListenThread = new Thread(new ThreadStart(() => { _Connect(); }));
            socketListenThread.Start();
            return true;
        }

        /// <summary>
        /// Runs on the listener thread: handshake first, then the receive loop. Any handshake
        /// failure is logged and becomes an onConnectionFail event, never an exception to the
        /// caller.
        /// </summary>
        void _Connect()
        {
            MemoryWorker mw = null;
            try
            {
                #region Init
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, optionValue: true);

                mw = memoryPool.GetVacantWorker();
                #endregion
                #region 1st Stage ~ Handshake
                WebSockets.MakeFirstHandshake(mw);
                IAsyncResult asyncResult = socket.BeginConnect(setting.remoteServer, null, null);
                // Waits at most 2000 ms for the TCP connect before giving up.
                bool success = asyncResult.AsyncWaitHandle.WaitOne(2000, true);
                if (!success)
                {
                    throw new Exception("[PTClient][Connect] Connection timeout to " + setting.remoteServer);
                }
                // Sends only the bytes the handshake request wrote, from offset 0 up to Seek.
                socket.Send(mw.Buffer, 0, mw.Seek, SocketFlags.None);

                // A single read of at most 1024 bytes, so the handshake response must fit in it
                // and arrive in one receive.
                int received = socket.Receive(mw.Buffer, 0, 1024, SocketFlags.None); //read first time
                mw.SetSeek(received);

                success = WebSockets.CheckResponseHandshake(mw);
                if (!success)
                {
                    throw new Exception(Errors.NNC0001);
                }
                mw.ResetSeeks();
                #endregion
                #region Recovery
                // A hash kept from an earlier registration selects recovery. Disconnect clears it,
                // so only a lost connection leads to recovery.
                if (sessionHash != null)
                {
                    NetHelper.MakeRecoverMessageRequest(mw, sessionHash, new KRIJ256Key(setting.RegistrationKey));
                    webSocketParser.Send(socket, mw, true);
                    if (!webSocketParser.Receive(socket, mw))
                    {
                        // A control frame in place of the reply fails the attempt.
                        throw new Exception("Recovery failed, no ACK-RECOVERY reply");
                    }
                    mw.AssignPrivateKeyBasedOnOther(secKey);
                    mw.DecryptMainWithPrivateKey(0, mw.Seek);
                    mw.SetSeek(0);
                    // The reply must decrypt to the marker "ACK-" followed by the current
                    // sessionId. Evaluation stops at the first mismatch.
                    if (mw.ReadByte() != 'A' ||
                       mw.ReadByte() != 'C' ||
                       mw.ReadByte() != 'K' ||
                       mw.ReadByte() != '-' ||
                       mw.ReadInt32() != sessionId)
                    {
                        // Clearing the hash makes the next Connect register from scratch.
                        sessionHash = null; // no need
                        throw new Exception("Recovery failed at ACK-RECOVERY STAGE");
                    }
                    mw.ResetSeeks();
                    mw.Write((byte)'A');
                    mw.Write((byte)'C');
                    mw.Write((byte)'K');
                    mw.Write((byte)'-');
                    mw.Write(sessionId);
                    // Eight bytes: four marker bytes plus the 4-byte sessionId.
                    mw.EncryptMainWithPrivateKey(0, 8);
                    webSocketParser.Send(socket, mw, false);
                    isConnected = true;
                    mw.Free(false);
                    Verbose.ULog("#R1 passed");
                    #endregion
                }
                else
                {
                    #region Registration
                    NetHelper.MakeGreetingMessageRequest(mw, setting.RegistrationKey);
                    webSocketParser.Send(socket, mw, true);
                    mw.ResetSeeks();
                    if (!webSocketParser.Receive(socket, mw))
                    {
                        throw new Exception(Errors.NNC0004);
                    }
                    mw.DecryptMain(0, mw.Seek, setting.RegistrationKey);
                    // The final 8 bytes are left out of the XOR pass.
                    mw.XORMainWithInner64bitKey(0, mw.Seek - 8);
                    mw.SetSeek(0);
                    // A first byte of 159 marks a valid greeting reply.
                    if (mw.ReadByte() != 159)
                    {
                        throw new Exception(Errors.NNC0004);
                    }
                    // Reply layout: byte 159, int32 sessionId, 16-byte session hash, then the
                    // session key material starting at the current seek.
                    sessionId = mw.ReadInt32();
                    byte[] buffHash = new byte[16];
                    // Copied out of the buffer so the hash outlives this worker.
                    Buffer.BlockCopy(mw.Buffer, mw.Seek, buffHash, 0, 16);
                    sessionHash = buffHash;
                    mw.ForwardSeekBy(16);
                    secKey = new KRIJ256Key(mw, mw.Seek);
                    mw.SetSeek(0);
                    mw.Write((byte)'A');
                    mw.Write((byte)'C');
                    mw.Write((byte)'K');
                    mw.Write((byte)'-');
                    mw.Write(sessionId);
                    mw.EncryptMain(0, 8, secKey);
                    webSocketParser.Send(socket, mw, true);
                    isConnected = true;
                    mw.Free(false);
                    #endregion
                }
            }
            catch (Exception e)
            {
                Verbose.UError("[NNClient] _wsConnect() @ Init / registration - " + e);
                // The attempt's worker and socket go before the failure is reported.
                if (mw != null)
                {
                    mw.Free(false);
                }
                if (socket != null)
                {
                    socket.Close();
                }
                libraryEvents.Enqueue(new KNPendingAction(onConnectionFail));
                return;
            }


            try
            {
                // Queued only after the handshake completes. CheckLibraryEvents runs it later on
                // the game thread.
                libraryEvents.Enqueue(new KNPendingAction(onConnectionSuccess));
                while (isConnected)
                {
                    // A socket that polls readable with nothing to read was closed by the server.
                    if (socket == null || !socket.Connected || (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0))
                    {
                        break;
                    }

                    // Polls Available with a 10 ms sleep instead of blocking in Receive. This lets
                    // the loop notice when Disconnect clears isConnected.
                    if (socket.Available > 0)
                    {
                        mw = memoryPool.GetVacantWorker();
                        bool received = webSocketParser.Receive(socket, mw);
                        // Counted whether or not Receive reports a complete message.
                        bytesIn += mw.Seek;
                        if (received)
                        {
                            mw.DecryptMain(0, mw.Seek, secKey);
                            penders.Add(mw);
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception e)
            {
                Verbose.UWarning("Exception in main client listen loop " + e);
                onCriticalError();
            }
            // If isConnected is still true, the loop ended because the socket dropped. Disconnect
            // clears the flag first, so a user disconnect never raises onConnectionLost.
            bool lost = isConnected;
            if (isConnected)
            {
                Verbose.ULog("I lost connection...");
                libraryEvents.Enqueue(new KNPendingAction(onConnectionLost));
            }
            isConnected = false;
            // After a user Disconnect the socket is Disconnect's to close: closing it here too raced its close frame.
            if (lost && socket != null && socket.Connected)
            {
                // A HardDisconnect on the main thread may close the socket at the same time.
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(false);
                    socket.Close();
                }
                catch (Exception e)
                {
                    Verbose.UWarning("Listen loop close - " + e.Message);
                }
            }
        }
        #endregion
        /// <summary>
        /// This is the method use to poll messages from penders afte we finished parsing websocket messages.
        /// </summary>
        /// <param name="processor">Reference to the user incomming messages processor method</param>
        #region Parse Library And Pending Messages
        public override void ParsePendingMessages(Action<MemoryWorker> processor)
        {
            // Drains until Get reports that nothing is left.
            while (true)
            {
                if (!penders.Get(processor))
                {
                    break;
                }
            }
        }

        #endregion
        /// <summary>
        /// Sends message to the remote server based on configured encryption settings.
        /// </summary>
        /// <param name="worker">MemoryWorker instance, handles the memory buffer organization and visibility</param>
        #region SendData
        public override void SendDataToServer(MemoryWorker worker)
        {
            if (!isConnected)
            {
                return;
            }
            try
            {
                // Encrypts in place. The worker is then handed to the asynchronous send and freed
                // in OnSendCompleteResponse.
                worker.EncryptMain(0, worker.Seek, secKey);
                if (webSocketParser.Send(socket, worker, true, OnSendDelegate))
                {
                    timeouts = 0;
                }
                else
                {
                    // Counts consecutive failed sends, and any successful send resets the count.
                    // Once 10 failures pile up, the send is logged as timed out.
                    if (++timeouts >= TIMEOUT_LIMIT)
                    {
                        throw new Exception("timed out");
                    }
                }
            }
            catch (Exception e)
            {
                Verbose.UError("[NNClient] Send exception: " + e);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread once the asynchronous send completes.
        /// </summary>
        void OnSendCompleteResponse(IAsyncResult asyncResult)
        {
            try
            {
                MemoryWorker mw = (MemoryWorker)asyncResult.AsyncState; // get Data Worker
                int sent = socket.EndSend(asyncResult); // end send of data
                mw.Free(false); // Mark Data Worker as free to take in pool
                Interlocked.Add(ref bytesOut, sent);
            }
            catch (Exception ex)
            {
                Verbose.UError("[Client] OnSendCompleteResponse -> " + ex);
            }
        }
        #endregion
        /// <summary>
        /// Disconnects the client, if sessionHash is present, the next time client connects it will be treated as a reconnect.
        /// </summary>
        /// <returns>True on disconnect success.</returns>
        #region Main Disconnect
        public override bool Disconnect(bool withResponse = true)
        {
            if (!isConnected)
            {
                return false; // not connected, ignore
            }
            // Cleared before the socket closes so the listener loop does not also report
            // onConnectionLost.
            isConnected = false;
            // Dropping the hash makes the next Connect register rather than recover.
            sessionHash = null;
            if (socket.Connected)
            {
                // A socket that already dropped may fail any of these; the close and the event still follow.
                try
                {
                    if (withResponse)
                    {
                        webSocketParser.SendWebSocketClose(socket, true);
                    }
                    if (socket.Connected)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    socket.Disconnect(false);
                }
                catch (Exception)
                {
                }
            }
            socket.Close();
            statTimer.Stop();
            libraryEvents.Enqueue(new KNPendingAction(onDisconnection));
            return true;
        }

        /// <summary>
        /// Clears neither isConnected nor sessionHash. The listener loop then sees the socket drop,
        /// raises onConnectionLost, and the next Connect attempts recovery.
        /// </summary>
        public override void HardDisconnect()
        {
            Verbose.ULog("Doing hard disconnect...");
            try
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Disconnect(false);
                socket.Close();
            }
            catch (Exception e)
            {
                Verbose.UWarning("HardDisconnect - " + e);
            }
        }
        #endregion
        #endregion
    }
}
