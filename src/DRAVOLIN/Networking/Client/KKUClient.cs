/*
 * A Unity component that owns the socket client library and connects it to the game. Awake creates
 * a child object manager and links it both ways with a new owner manager. Connect builds the
 * settings and replaces any earlier client library. It wires the library callbacks and starts a
 * coroutine that runs queued library events and passes pending messages to the world. When a
 * connection succeeds, the component finds a KKClientWorld among its children and initialises it
 * with the library's session ID. Because library events are queued and run from that coroutine,
 * the callbacks below run on the Unity main thread.
 */
using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;
using System;
using System.Collections;
using UnityEngine;

namespace DRAVOLIN.Networking.Client
{
    [DisallowMultipleComponent, Serializable]
    public class KKUClient : MonoBehaviour
    {
        /// <summary>
        /// This stays null until the first Connect, so Send before any Connect call throws.
        /// </summary>
        protected KNClientBase _ClientLib = null;

        /// <summary>
        /// This is true between a successful connection and any Disconnect, loss or disconnection
        /// callback.
        /// </summary>
        [NonSerialized] protected bool isLogged = false;
        #region Events from core objects
        KKNetObjectManager objectManager;
        KKOwnerManager ownerManager;
        KKClientWorld world;
        // MONO Events
        protected Action _onConnectionSuccess;
        protected Action<string> _onConnectionFail;
        #endregion
        #region Serialized Fields
        #region Templates to Preload
        [Space(5), Header("### Templates")]
        [SerializeField] KKNetObjectCollection[] assetsCollection;
        #endregion
        #region Connection Settings

        [Space(5), Header("### Connection Settings ###")]
        [SerializeField] string serverIp = "127.0.0.1";
        [SerializeField, Range(2000, 65535)] int serverPort = 8001;
        /// <summary>
        /// The key and IV must each be 32 characters. Otherwise the KNClientSetting constructor
        /// throws, and Connect catches that and reports it through the fail callback.
        /// </summary>
        [SerializeField] string registrationKey = string.Empty;
        [SerializeField] string registrationIV = string.Empty;
        [Space(5), Header("### Check Intervals ###"), Space(5)]
        [SerializeField, Range(0.01f, 1f)] protected float eventsCheckInterval = 0.05f;

        #endregion
        #endregion

        #region MONO Events
        void Awake()
        {
            // object management
            GameObject obMan = new GameObject("OBJECTS MANAGER");
            obMan.transform.SetParent(transform);
            obMan.transform.localPosition = Vector3.zero;
            objectManager = obMan.AddComponent<KKNetObjectManager>();
            if (assetsCollection != null)
            {
                int len = assetsCollection.Length;
                for (int i = 0; i < len; i++)
                {
                    // The second argument is passed through unchanged for each configured
                    // collection.
                    objectManager.PreloadCollection(assetsCollection[i], false);
                }
            }

            // init managers
            ownerManager = new KKOwnerManager();
            objectManager.SetOwnerManager(ownerManager);
            // The owner manager and object manager are linked both ways before any connection can
            // call ownerManager.Clear.
            ownerManager.SetObjectManager(objectManager);
        }
        /// <summary>
        /// This relies on Awake having created objectManager first.
        /// </summary>
        public void InitPool()
        {
            objectManager.Init("C");
        }
        #endregion
        #region Connection Handling + Event Roots
        public virtual void Connect(string addr, Action onSuccess, Action<string> OnFail)
        {
            string[] nics = addr.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            Connect(nics[0], int.Parse(nics[1]), onSuccess, OnFail);
        }
        public virtual void Connect(string ip, int port, Action onSuccess, Action<string> OnFail)
        {
            try
            {
                // An unparsable IP or a key or IV of the wrong length throws here, and the catch
                // below reports it as a failed attempt.
                KNClientSetting clientSetting = new KNClientSetting(ip, port, 250000, registrationKey, registrationIV);
                // a previous connection is closed before its client is replaced
                if (_ClientLib != null)
                {
                    _ClientLib.Disconnect();
                }
                // init client lib
                _ClientLib = new KNClient(clientSetting);
                // prepare events
                _ClientLib.onConnectionSuccess = OnConnectionSuccess;
                _ClientLib.onConnectionFail = OnConnectionFail;
                _ClientLib.onConnectionLost = OnConnectionLost;
                _ClientLib.onDisconnection = OnDisconnection;
                _ClientLib.onCriticalError = CriticalTermination;
                // prepare mono events
                _onConnectionSuccess = onSuccess;
                _onConnectionFail = OnFail;
                // we prepare world, so we can begin reading...
                StopAllCoroutines();
                StartCoroutine(RemoteMessageCheck());
                // This returns at once because the handshake runs on a library thread. The outcome
                // arrives later as a queued event, run by CheckLibraryEvents inside
                // RemoteMessageCheck.
                _ClientLib.Connect();
            }
            catch (Exception ex)
            {
                Debug.LogError("[KKNetClient] base:Connect() - error " + ex);
                if (OnFail != null)
                {
                    OnFail("Connection attemp failed");
                }
            }

        }
        /// <summary>
        /// Clears the login flag and stops polling before closing, so library events queued by the
        /// close are not run by this component afterwards.
        /// </summary>
        public void Disconnect()
        {
            isLogged = false;
            StopAllCoroutines();
            if (_ClientLib == null)
            {
                return; // not connected
            }
            try
            {
                _ClientLib.Disconnect();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Tried to disconnect but got exception! " + ex);
            }
        }
        #endregion

        #region checking messages
        /// <summary>
        /// Until a world is set, messages stay in the library's pending queue. Library events still
        /// run, and that is how OnConnectionSuccess sets the world.
        /// </summary>
        protected virtual IEnumerator RemoteMessageCheck()
        {
            while (true)
            {
                yield return null;
                _ClientLib.CheckLibraryEvents(); // check for pending events
                if (world != null)
                {
                    _ClientLib.ParsePendingMessages(world.RemoteMessageProcessor);
                }
                yield return new WaitForSecondsRealtime(eventsCheckInterval);
            }
        }
        #endregion
        #region Applicaton Events
        /// <summary>
        /// Both quitting and destruction stop the world and close the library. A second close on an
        /// already disconnected library only returns false.
        /// </summary>
        void OnApplicationQuit()
        {
            if (world != null)
            {
                world.Stop();
            }
            if (_ClientLib != null)
            {
                _ClientLib.Disconnect();
            }
        }
        void OnDestroy()
        {
            if (world != null)
            {
                world.Stop();
            }
            if (_ClientLib != null)
            {
                _ClientLib.Disconnect();
            }
        }
        #endregion

        #region Public API Methods

        #region Send data
        /// <summary>
        /// Forwards to the library, which drops the message when it is not connected.
        /// </summary>
        public void Send(MemoryWorker mw)
        {
            _ClientLib.SendDataToServer(mw);
        }

        public void ClearDelegates()
        {
            _onConnectionFail = null;
            _onConnectionSuccess = null;
        }
        #endregion


        #endregion
        #region Critical termination
        public void CriticalTermination()
        {
        }
        #endregion
        #region NN Events
        /// <summary>
        /// Owner records are cleared before the world is looked up. A KKClientWorld must exist on
        /// this object or a child, or Init is called on null.
        /// </summary>
        protected virtual void OnConnectionSuccess(object a, object b)
        {
            ownerManager.Clear();
            isLogged = true;
            world = GetComponentInChildren<KKClientWorld>();
            // start parsing events before we moved on to our world :)
            world.Init(this, _ClientLib.SessionId);
            if (_onConnectionSuccess != null)
            {
                _onConnectionSuccess.Invoke();
            }
        }
        protected virtual void OnConnectionFail(object a, object b)
        {
            if (_onConnectionFail != null)
            {
                _onConnectionFail("Connection attemp failed");
            }
        }
        /// <summary>
        /// Unlike OnDisconnection, this does not call the fail callback, but it does stop the world
        /// before notifying it.
        /// </summary>
        protected virtual void OnConnectionLost(object a, object b)
        {
            isLogged = false;
            if (world != null)
            {
                world.Stop();
                // the world still hears of the loss, as of a disconnection
                world.OnDisconnect();
                world = null;
            }
        }
        /// <summary>
        /// The fail callback gets "Disconnected" only when a world was active; otherwise this only
        /// clears the login flag.
        /// </summary>
        protected virtual void OnDisconnection(object a, object b)
        {
            isLogged = false;
            if (world != null)
            {
                if (_onConnectionFail != null)
                {
                    _onConnectionFail("Disconnected");
                }
                world.OnDisconnect();
                world = null;
            }
        }
        #endregion
        #region Properties
        public KNClientBase ClientLib => _ClientLib;
        public bool IsLogged => isLogged;
        public KKNetObjectManager ObjectManager => objectManager;
        public KKOwnerManager OwnerManager => ownerManager;
        public KKClientWorld World => world;
        public Action OnAConnectionSuccess => _onConnectionSuccess;
        public Action<string> OnAConnectionFail => _onConnectionFail;
        public string ServerIp => serverIp;
        public int ServerPort => serverPort;
        public string RegistrationKey => registrationKey;
        public string RegistrationIV => registrationIV;
        public float EventsCheckInterval => eventsCheckInterval;
        #endregion
    }
}
