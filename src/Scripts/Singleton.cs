/*
 * Instance returns the cached T, else the first live T, else a new one on a GameObject named after
 * T.
 */
using UnityEngine;

namespace ElmeNex.Utils {
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {
		private static T _instance;

		public static T Instance {
			get {
				// A destroyed instance equals null, so it is found or made again.
				if (_instance == null) {
					_instance = FindObjectOfType<T> ();
					if (_instance == null) {
						_instance = new GameObject (typeof(T).Name).AddComponent<T> ();
					}
				}
				return _instance;
			}
		}
	}

	public class PersistentSingleton<T> : Singleton<T> where T : MonoBehaviour {
		protected virtual void Awake () {
			DontDestroyOnLoad (gameObject);
		}
	}
}
