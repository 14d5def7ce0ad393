using UnityEngine;

namespace LANNOLIX.Coroutines
{
    /// <summary>
    /// Runs coroutines that belong to no scene object, from a host object kept across scene loads.
    /// </summary>
    public class AnywhereCoroutine : MonoBehaviour
    {
        static AnywhereCoroutine _instance;

        public static AnywhereCoroutine Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GameObject("AnywhereCoroutine").AddComponent<AnywhereCoroutine>();
                    DontDestroyOnLoad(_instance.gameObject);
                }
                return _instance;
            }
        }

        public MonoBehaviour unmanaged
        {
            get
            {
                return this;
            }
        }
    }
}
