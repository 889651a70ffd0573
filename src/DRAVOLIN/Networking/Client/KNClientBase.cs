/*
 * A base for the socket client library that holds the state shared between the network thread and
 * the caller. Connection outcomes are queued as library events and run by CheckLibraryEvents,
 * while decoded messages wait in penders for ParsePendingMessages. Byte counters are rolled into
 * per-second values by a timer or by ManualTimer. Connect, send, disconnect and the WebSocket
 * control hooks throw here until a subclass overrides them.
 */
using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Timers;

namespace DRAVOLIN.Networking.Client
{
    public class KNClientBase
    {
        /// <summary>
        /// These four callbacks are wrapped in KNPendingAction and run when CheckLibraryEvents
        /// drains the queue, on the thread that calls it.
        /// </summary>
        public Action<object, object> onConnectionSuccess;
        public Action<object, object> onConnectionFail;
        public Action<object, object> onConnectionLost;
        public Action<object, object> onDisconnection;
        /// <summary>
        /// The listen loop calls this directly instead of queueing it, so it runs on the network
        /// thread.
        /// </summary>
        public Action onCriticalError;

        protected int sessionId;
        /// <summary>
        /// When this is not null, the next Connect takes the recovery path instead of registration.
        /// Disconnect clears it.
        /// </summary>
        protected byte[] sessionHash = null;
        protected KRIJ256Key secKey = null;
        protected bool isConnected = false;
        protected readonly MemoryWorkerPool memoryPool;
        protected readonly KNClientSetting setting;
        protected readonly WebSocketParser webSocketParser;
        protected readonly KNPendingMessages penders = new KNPendingMessages();
        /// <summary>
        /// The network thread adds to this queue and CheckLibraryEvents removes from it, so it must
        /// be safe to use from two threads.
        /// </summary>
        protected readonly ConcurrentQueue<KNPendingAction> libraryEvents = new ConcurrentQueue<KNPendingAction>();
        protected readonly int TIMEOUT_LIMIT = 10;
        /// <summary>
        /// This counts consecutive failed sends. One successful send resets it, and reaching
        /// TIMEOUT_LIMIT raises an error.
        /// </summary>
        protected int timeouts = 0;
        /// <summary>
        /// Ticks every 1000 ms once started; each tick moves the running byte counts into the
        /// reported values.
        /// </summary>
        protected readonly Timer statTimer = new Timer(1000);
        protected int bytesIn = 0;
        protected int lastBytesIn = 0;
        /// <summary>
        /// Send-complete callbacks add to this with Interlocked, because they can run on other
        /// threads.
        /// </summary>
        protected int bytesOut = 0;
        /// <summary>
        /// BytesIn and BytesOut report the totals from the last tick. For example, 3000 bytes
        /// received during one second read as 3000 until the next tick.
        /// </summary>
        protected int lastBytesOut = 0;
        float msTime = 0f;

        public KNClientBase(KNClientSetting setting)
        {
            this.setting = setting;
            memoryPool = new MemoryWorkerPool(10, setting.bufferSize);
            // The parser is given the virtual WebSocket hooks, so the ping, pong and close
            // handlers are the subclass overrides.
            webSocketParser = new WebSocketParser(setting.bufferSize, OnWSPing, OnWSPong, OnWSClose);
        }
        #region Properties
        public int SessionId => sessionId;
        public bool IsConnected => isConnected;
        public int BytesIn => lastBytesIn;
        public int BytesOut => lastBytesOut;
        #endregion

        #region WS System events
        protected virtual void OnWSPing(MemoryWorker worker)
        {
            throw new NotImplementedException("CLIENT BASE:OnWSPing is not implemented");
        }
        protected virtual void OnWSPong(MemoryWorker worker)
        {
            throw new NotImplementedException("CLIENT BASE:OnWSPong is not implemented");
        }
        protected virtual void OnWSClose(MemoryWorker worker)
        {
            throw new NotImplementedException("CLIENT BASE:OnWSClose is not implemented");
        }
        #endregion

        #region Timer Setup
        /// <summary>
        /// Each call adds one more Elapsed handler, so calling it twice rolls the counters twice
        /// per tick.
        /// </summary>
        public void InitTimers()
        {
            statTimer.AutoReset = true;
            statTimer.Elapsed += OnStatsTick;
        }
        protected void OnStatsTick(object source, ElapsedEventArgs e)
        {
            lastBytesIn = bytesIn;
            lastBytesOut = bytesOut;
            bytesIn = 0;
            bytesOut = 0;
        }
        /// <summary>
        /// Rolls the counters from frame time instead of the timer. With steps of 0.4, the third
        /// call reaches 1.2, which is above 1, so it rolls the counters and resets to 0. The extra
        /// 0.2 is dropped.
        /// </summary>
        public void ManualTimer(float deltaTime)
        {
            msTime += deltaTime;
            if(msTime > 1f)
            {
                msTime = 0f;
                OnStatsTick(null, null);
            }
        }
        #endregion

        public virtual bool Connect()
        {
            throw new NotImplementedException("Client:Connect()");
        }

        #region CheckLibraryEvents
        /// <summary>
        /// This needs to be called frequently if you expect to have library events feedback
        /// </summary>
        public void CheckLibraryEvents()
        {
            // Events queued while draining also run in this same call. A null entry stops the
            // drain and leaves any later events for the next call.
            while (libraryEvents.TryDequeue(out KNPendingAction action))
            {
                if (action == null)
                {
                    break;
                }
                action.Execute();
            }
        }
        #endregion
        public virtual void ParsePendingMessages(Action<MemoryWorker> processor)
        {
            throw new NotImplementedException("Client:ParsePendingMessages()");
        }
        public virtual void SendDataToServer(MemoryWorker mw)
        {
            throw new NotImplementedException("Client:SendDataToServer()");
        }

        /// <summary>
        /// This will correctly disconnect websocket
        /// </summary>
        /// <param name="responseWithClose">if true it will send WS Close() packet, by default lib handles closing properly</param>
        /// <returns></returns>
        public virtual bool Disconnect(bool responseWithClose = true)
        {
            throw new NotImplementedException("Client:Disconnect()");
        }

        /// <summary>
        /// Will disconnect ignoring any shutdowns or connections checks, use if you want to simulate serves disconnection or hard close.
        /// </summary>
        public virtual void HardDisconnect()
        {
            throw new NotImplementedException("Client:HardDisconnect()");
        }
        public virtual IEnumerator ConnectAsCourotine()
        {
            throw new NotImplementedException("Client:Connect()+IEnumerator");
        }
    }
}
