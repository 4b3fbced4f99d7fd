// Stand-in for the Unity engine (UnityEngine): only the members that Neuron calls, each doing what Unity
// does for these callers, plus Engine, the player loop that the game's part (the example, the tests) runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine {
	public class Object {
		public string name;
		internal bool destroyed;
		internal bool keptOnLoad;

		public static T FindObjectOfType<T> () where T : Object {
			return GameObject.live.SelectMany (go => go.components).OfType<T> ().FirstOrDefault ();
		}

		// The stand-in loads no other scene, so every object stays; the mark is what Unity keeps.
		public static void DontDestroyOnLoad (Object target) {
			target.keptOnLoad = true;
		}

		public static void DestroyImmediate (Object obj) {
			GameObject go = (GameObject)obj;
			GameObject.live.Remove (go);
			go.destroyed = true;
			go.components.ForEach (c => c.destroyed = true);
		}

		// As in Unity, a destroyed object equals null.
		public static bool operator == (Object x, Object y) {
			bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
			return xNull || yNull ? xNull && yNull : ReferenceEquals (x, y);
		}

		public static bool operator != (Object x, Object y) {
			return !(x == y);
		}

		public override bool Equals (object other) {
			return this == other as Object;
		}

		public override int GetHashCode () {
			return base.GetHashCode ();
		}
	}

	public sealed class GameObject : Object {
		internal static readonly List<GameObject> live = new List<GameObject> ();
		internal readonly List<Component> components = new List<Component> ();

		public GameObject (string name) {
			this.name = name;
			live.Add (this);
		}

		public T AddComponent<T> () where T : Component {
			return (T)AddComponent (typeof(T));
		}

		private Component AddComponent (Type type) {
			foreach (RequireComponent required in type.GetCustomAttributes (typeof(RequireComponent), true)) {
				if (!components.Any (required.m_Type0.IsInstanceOfType)) {
					AddComponent (required.m_Type0);
				}
			}
			Component component = (Component)Activator.CreateInstance (type);
			component.gameObject = this;
			components.Add (component);
			Engine.Call (component, "Awake");
			return component;
		}

		public T GetComponent<T> () {
			return components.OfType<T> ().FirstOrDefault ();
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }

		public T GetComponent<T> () {
			return gameObject.GetComponent<T> ();
		}
	}

	public class AsyncOperation {
		private volatile bool _isDone;
		public bool isDone {
			get { return _isDone; }
			internal set { _isDone = value; }
		}
	}

	public sealed class Coroutine {
		internal IEnumerator routine;
		internal int lastFrame;

		// Runs up to the next yield; false once the routine has ended or thrown (Unity logs it and stops it).
		internal bool Step () {
			lastFrame = Engine.frame;
			try {
				return routine.MoveNext ();
			} catch (Exception e) {
				Debug.LogError (e.ToString ());
				return false;
			}
		}

		internal bool Waiting {
			get { return lastFrame == Engine.frame || (routine.Current is AsyncOperation && !((AsyncOperation)routine.Current).isDone); }
		}
	}

	public class MonoBehaviour : Component {
		internal readonly List<Coroutine> coroutines = new List<Coroutine> ();

		public Coroutine StartCoroutine (IEnumerator routine) {
			Coroutine coroutine = new Coroutine { routine = routine };
			if (coroutine.Step ()) {
				coroutines.Add (coroutine);
			}
			return coroutine;
		}

		public void StopCoroutine (Coroutine coroutine) {
			coroutines.Remove (coroutine);
		}

		internal void ResumeCoroutines () {
			foreach (Coroutine coroutine in coroutines.ToArray ()) {
				if (coroutines.Contains (coroutine) && !coroutine.Waiting && !coroutine.Step ()) {
					coroutines.Remove (coroutine);
				}
			}
		}
	}

	public class ScriptableObject : Object {
		public static T CreateInstance<T> () where T : ScriptableObject {
			return Activator.CreateInstance<T> ();
		}
	}

	// Not Unity's API: the player loop and the inspector, which the game's part drives here.
	public static class Engine {
		internal static int frame;

		// One frame: Update on every component, then every running coroutine that is not waiting resumes.
		public static void RunFrame () {
			frame++;
			foreach (Component component in GameObject.live.ToArray ().SelectMany (go => go.components.ToArray ())) {
				Call (component, "Update");
			}
			foreach (MonoBehaviour behaviour in GameObject.live.ToArray ().SelectMany (go => go.components.OfType<MonoBehaviour> ().ToArray ())) {
				behaviour.ResumeCoroutines ();
			}
		}

		// Runs frames until done() holds; false when it still does not after the given seconds.
		public static bool RunUntil (Func<bool> done, double seconds = 30) {
			DateTime end = DateTime.Now.AddSeconds (seconds);
			while (!done ()) {
				if (DateTime.Now > end) {
					return false;
				}
				RunFrame ();
				Thread.Sleep (1);
			}
			return true;
		}

		// Calls an API that answers through a callback, then runs frames until the answer comes.
		public static T RunUntilCallback<T> (Action<Action<T>> call, double seconds = 30) {
			T answer = default(T);
			bool called = false;
			call (value => {
				answer = value;
				called = true;
			});
			RunUntil (() => called, seconds);
			return answer;
		}

		// What the inspector does: sets a serialized field of a component or asset.
		public static void Assign (Object target, string field, object value) {
			FindField (target.GetType (), field).SetValue (target, value);
		}

		internal static void Call (Component component, string message) {
			for (Type type = component.GetType (); type != null; type = type.BaseType) {
				MethodInfo method = type.GetMethod (message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (method != null) {
					try {
						method.Invoke (component, null);
					} catch (TargetInvocationException e) {
						Debug.LogError (e.InnerException.ToString ());
					}
					return;
				}
			}
		}

		private static FieldInfo FindField (Type type, string field) {
			return type.GetField (field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? FindField (type.BaseType, field);
		}
	}

	[AttributeUsage (AttributeTargets.Field)]
	public sealed class SerializeField : Attribute {
	}

	[AttributeUsage (AttributeTargets.Class)]
	public sealed class DisallowMultipleComponent : Attribute {
	}

	[AttributeUsage (AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute {
		public Type m_Type0;

		public RequireComponent (Type requiredComponent) {
			m_Type0 = requiredComponent;
		}
	}

	[AttributeUsage (AttributeTargets.Class)]
	public sealed class CreateAssetMenuAttribute : Attribute {
		public string fileName { get; set; }
		public string menuName { get; set; }
		public int order { get; set; }
	}

	public static class Debug {
		public static void Log (object message) {
			Console.WriteLine (message);
		}

		public static void LogWarning (object message) {
			Console.WriteLine ("Warning: " + message);
		}

		public static void LogError (object message) {
			Console.WriteLine ("Error: " + message);
		}
	}

	public static class Application {
		public delegate void AdvertisingIdentifierCallback (string advertisingId, bool trackingEnabled, string errorMsg);

		// Set by the game's part: true when it runs as the editor.
		public static bool isEditor { get; set; }

		// No advertising-id service is rebuilt: it answers at once with no id and tracking off.
		public static bool RequestAdvertisingIdentifierAsync (AdvertisingIdentifierCallback delegateMethod) {
			delegateMethod (string.Empty, false, "no advertising id service on this device");
			return true;
		}
	}

	// Kept in memory for the process.
	public static class PlayerPrefs {
		private static readonly Dictionary<string, string> prefs = new Dictionary<string, string> ();

		public static bool HasKey (string key) {
			return prefs.ContainsKey (key);
		}

		public static string GetString (string key) {
			string value;
			return prefs.TryGetValue (key, out value) ? value : string.Empty;
		}

		public static void SetString (string key, string value) {
			prefs[key] = value;
		}

		public static void DeleteKey (string key) {
			prefs.Remove (key);
		}
	}

	public static class SystemInfo {
		public static string deviceUniqueIdentifier {
			get { return Environment.MachineName; }
		}
	}

	// Unity's rules: public fields and [SerializeField] non-public fields, never properties; enums as numbers.
	public static class JsonUtility {
		private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new UnityFieldsResolver () };

		public static string ToJson (object obj) {
			return JsonConvert.SerializeObject (obj, settings);
		}

		public static void FromJsonOverwrite (string json, object objectToOverwrite) {
			JsonConvert.PopulateObject (json, objectToOverwrite, settings);
		}

		private class UnityFieldsResolver : DefaultContractResolver {
			protected override List<MemberInfo> GetSerializableMembers (Type objectType) {
				List<MemberInfo> fields = new List<MemberInfo> ();
				for (Type type = objectType; type != null && type != typeof(Object); type = type.BaseType) {
					fields.InsertRange (0, type.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where (f => f.IsPublic ? !f.IsDefined (typeof(NonSerializedAttribute)) : f.IsDefined (typeof(SerializeField))));
				}
				return fields;
			}

			protected override JsonProperty CreateProperty (MemberInfo member, MemberSerialization memberSerialization) {
				JsonProperty property = base.CreateProperty (member, memberSerialization);
				property.Readable = property.Writable = true;
				return property;
			}
		}
	}
}
