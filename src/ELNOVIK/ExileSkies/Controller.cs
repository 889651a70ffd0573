/*
 * Generic singleton base for MonoBehaviours: Instance looks up the scene object of type T on first
 * use, and Awake looks it up again, throwing if none exists.
 */
using UnityEngine;

namespace ELNOVIK.ExileSkies
{
    [System.Serializable]
	public class Controller<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;
        public static T Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed object as null, so a
                // destroyed instance is searched for again.
                if(_instance == null){
                    _instance = FindObjectOfType<T> ();
                }
                return _instance;
            }
        }

        protected virtual void Awake ()
        {
            _instance = FindObjectOfType<T>();

            if(_instance == null) throw new System.Exception("[BASE] Controller instance does not exists! Type: " + typeof(T));
	    }
	}
}
