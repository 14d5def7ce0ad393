/*
 * Keeps one component that survives scene loads and decides whether the internet is reachable by
 * requesting a list of test addresses over HTTP. The instance property creates the component on a
 * new GameObject on first use, and Awake in play mode keeps the first instance and removes later
 * ones. CheckInternetConnection is a coroutine the caller must run; it stores its result, and
 * IsConnectedToInternet returns that result until the next check, or false before any check has
 * succeeded.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using LANNOLIX.Commands;

namespace LANNOLIX.NetworkSystem
{
    [ExecuteInEditMode]
    public sealed class NetworkHandler : MonoBehaviour
    {
        static NetworkHandler _instance;

        public static NetworkHandler instance
        {
            get
            {
                // Unity's == treats a destroyed component as null, so after the singleton is
                // destroyed the next access builds a fresh one.
                if (_instance == null)
                {
                    _instance = new GameObject("NetworkHandler").AddComponent<NetworkHandler>();
                    DontDestroyOnLoad(_instance.gameObject);
                }
                return _instance;
            }
        }

        public void Awake()
        {
            // ExecuteInEditMode makes Awake run in the editor too; this guard keeps edit-mode
            // copies from claiming or destroying the singleton.
            if (Application.isPlaying)
            {
                if (_instance != null)
                {
                    // DestroyImmediate(this) removes only this duplicate component; its GameObject
                    // remains.
                    DestroyImmediate(this);
                    return;
                }
                DontDestroyOnLoad(gameObject);
                _instance = this;
                return;
            }
        }
        public void Start()
        {
            if (Application.isPlaying)
            {
            }
        }

        bool inNetCheck = false;
        bool _isConnected = false;
        bool isConnected
        {
            get
            {
                // The flag overwrites the stored value, so after it is turned off the result stays
                // false until a later check sets it again.
                if (_simulateNoConnection)
                {
                    _isConnected = false;
                }
                return _isConnected;
            }
            set
            {
                _isConnected = value;
            }
        }
        [SerializeField]
        bool _simulateNoConnection = false;
        [SerializeField]
        string[] internetTestAddresses = new string[]{
            "www.gstatic.com",
            "www.google.com",
            "www.sample-site.example/us"
        };
        public IEnumerator CheckInternetConnection(IParamCommand<bool> command = null)
        {
            inNetCheck = true;
            for (int i = 0; i < internetTestAddresses.Length; i++)
            {
                UnityWebRequest www = UnityWebRequest.Get(internetTestAddresses[i]);
                // Five seconds per address, so with three unreachable addresses a check can take
                // about fifteen seconds before reporting false.
                www.timeout = 5;
                yield return www.SendWebRequest();
                // Only a network error counts as failure; an HTTP error status such as 404 still
                // proves the host answered, so it sets connected.
                if (!www.isNetworkError)
                {
                    isConnected = true;
                }
                else
                {
                    isConnected = false;
                    Debug.Log("<color=cyan> Unable to ping " + internetTestAddresses[i] + "</color>");
                }
                www.Dispose();
                if (isConnected)
                {
                    break;
                }
            }
            inNetCheck = false;
            if (command != null)
            {
                // The command gets the value through isConnected, so with simulation on it always
                // receives false.
                command.Execute(isConnected);
            }
            yield break;
        }
        void OnDestroy()
        {
            
        }
        void OnApplicationQuit()
        {
            
        }
        public bool IsConnectedToInternet()
        {
            return isConnected;
        }
    }
}
