/*
 * A Unity component base class for the client-side game world, set up by KKUClient once a
 * connection succeeds. Init stores the client, its session ID and shared managers, and can start a
 * periodic tick coroutine. KKUClient passes every pending server message to RemoteMessageProcessor
 * and reports drops through OnDisconnect. Subclasses override these virtual hooks and use the
 * protected helpers. The helpers answer an acknowledgement challenge and send client data, each
 * rewriting one MemoryWorker from seek 0 and sending it back through the client.
 */
using DRAVOLIN.Memory;
using System;
using System.Collections;
using UnityEngine;

namespace DRAVOLIN.Networking.Client
{
    public class KKClientWorld : MonoBehaviour
    {
        protected KKUClient client;
        // our local client ID
        protected int clientSessionId;
        [NonSerialized] protected KKNetEventsManager eventsManager;
        [NonSerialized] protected KKNetObjectManager objectManager;
        [NonSerialized] protected KKOwnerManager ownerManager;
        [NonSerialized] protected float worldUpdatesInterval;

        [Space(5), Header("### Templates")]
        [SerializeField] KKNetObjectCollection[] assetsCollection;

        [Space(5), Header("### Settings")]
        [SerializeField, Range(0, 16)] int worldUpdatesPerSecond = 0;

        [Space(5), Header("### Sorting")]
        [SerializeField] protected Transform staticObjectsTransform;
        [SerializeField] protected Transform dynamicObjectsTransform;
        protected readonly System.Random rand = new System.Random();
        /// <summary>
        /// Ten reusable workers, each with the memory library's default buffer size, kept for
        /// subclasses to build outgoing messages.
        /// </summary>
        [NonSerialized] protected readonly MemoryWorkerPool workerPool = new MemoryWorkerPool(10, MemoryWorker.DEFAULT_BUFFER_SIZE);

        #region Inits
        /// <summary>
        /// Called by KKUClient.OnConnectionSuccess on the main thread, so the managers read here
        /// already exist from KKUClient.Awake.
        /// </summary>
        public virtual void Init(KKUClient client, int sessionId)
        {
            this.client = client;
            // our local client ID
            clientSessionId = sessionId;
            eventsManager = new KKNetEventsManager(1000, 32767);
            objectManager = client.ObjectManager;
            ownerManager = client.OwnerManager;
            // A rate of 0 starts no tick coroutine and leaves the interval at 0; a rate of 4 gives
            // an interval of 0.25 seconds.
            if (WorldUpdatesPerSecond > 0)
            {
                worldUpdatesInterval = 1f / WorldUpdatesPerSecond;
                StartCoroutine(WorldTick());
            }
        }
        #endregion
        #region Killing
        public virtual void Stop()
        {
            Debug.Log("[CLIENTWorld] Stopping world...");
        }

        public virtual void CriticalStop()
        {
        }
        #endregion

        #region Main Methods

        #region Network Layer
        /// <summary>
        /// Reads a 4-byte key split across the message with skipped bytes between, then un-XORs an
        /// 8-byte payload, cycling the key with i % 4. For example, d[5] uses tb[1]. Then it draws
        /// a new random key and re-XORs the payload with it. It rewrites the same worker from seek
        /// 0 and sends it.
        /// </summary>
        protected virtual void ParseACKAndReply(MemoryWorker worker)
        {
            byte[] tb = new byte[4];
            byte[] d = new byte[8];
            worker.ForwardSeekBy(1); // pass blank key
            tb[0] = worker.ReadByte(); // @2
            tb[1] = worker.ReadByte(); // @3
            worker.ForwardSeekBy(1); // pass blank key
            tb[2] = worker.ReadByte(); // @5
            tb[3] = worker.ReadByte(); // @6
            worker.ForwardSeekBy(1);
            for (int i = 0; i < 8; i++) // @6 - read
            {
                byte gt = worker.ReadByte();
                d[i] = (byte)(gt ^ tb[i % 4]);
            }
            // The received key is overwritten here, so the payload must be fully decoded in the
            // loop above first.
            rand.NextBytes(tb);
            // encode twist xor
            worker.SetSeek(0);
            // The reply layout differs from the input: the type byte, a filler, tb[0], a filler,
            // then tb[1] to tb[3] together, a filler, the payload and a final filler. Fillers come
            // from rand.Next(0, 255), so they range from 0 to 254.
            worker.Write((byte)11); // 1
            worker.Write((byte)rand.Next(0, 255)); // key 1
            worker.Write(tb[0]);  // 2
            worker.Write((byte)rand.Next(0, 255)); // key 2
            worker.Write(tb[1]);  // 3
            worker.Write(tb[2]);  // 4
            worker.Write(tb[3]);  // 5
            worker.Write((byte)rand.Next(0, 255)); // key 3
            for (int i = 0; i < 8; i++)
            {
                byte gt = (byte)(d[i] ^ tb[i % 4]);
                worker.Write(gt);
            }
            worker.Write((byte)rand.Next(0, 255)); // key 4
            client.Send(worker);
        }


        /// <summary>
        /// Writes type byte 12, then a fixed name string and one random byte, and sends the worker.
        /// </summary>
        protected virtual void CompileClientData(MemoryWorker worker)
        {
            worker.SetSeek(0); // sync seek with workers from here on
            worker.Write((byte)12); // write to sever that we are filling data... with your string name
            string name = "MY_DUMMY_NAME";
            worker.Write(name);
            worker.Write((byte)rand.Next(0, 255));
            client.Send(worker);
        }
        #endregion
        #region Domain Layer
        protected virtual void ParseServerData(MemoryWorker worker)
        {
            // override in child and react to reply now that client got the right sessionID
        }
        /// <summary>
        /// The base version yields one frame and then throws, so Init's positive-rate branch ends
        /// in that exception unless a subclass overrides this.
        /// </summary>
        protected virtual IEnumerator WorldTick()
        {
            yield return null;
            throw new NotImplementedException("[CLIENTWorld] WorldTick() not implemented!");
        }
        #endregion
        #region Library Events To Parse
        /// <summary>
        /// KKUClient's polling coroutine calls this once for each decrypted message from the
        /// library's pending queue, on the main thread.
        /// </summary>
        public virtual void RemoteMessageProcessor(MemoryWorker worker)
        {
            throw new NotImplementedException("[CLIENTWorld] RemoteMessageProcessor() not implemented!");
        }
        /// <summary>
        /// KKUClient calls this after both a lost connection and a disconnection, then drops its
        /// world reference.
        /// </summary>
        public virtual void OnDisconnect()
        {
            throw new NotImplementedException("OnDisconnect() not implemented");
        }
        #endregion
        #endregion
        #region Getters
        public KKUClient Client => client;
        public int ClientSessionId => clientSessionId;
        public KKNetEventsManager EventsManager => eventsManager;
        public KKNetObjectManager ObjectManager => objectManager;
        public KKOwnerManager OwnerManager => ownerManager;
        public MemoryWorkerPool WorkerPool => workerPool;
        public float WorldUpdatesInterval => worldUpdatesInterval;
        public int WorldUpdatesPerSecond => worldUpdatesPerSecond;
        public Transform StaticObjectsTransform => staticObjectsTransform;
        public Transform DynamicObjectsTransform => dynamicObjectsTransform;
        #endregion
    }
}
