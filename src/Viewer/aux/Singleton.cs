using System;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// The one instance of a MonoBehaviour of the scene. Instance finds the component in the scene (active
    /// or not); when the scene holds none, it creates a GameObject named after the type with the component
    /// (its Awake runs then). A destroyed instance is looked up again on the next call.
    /// </summary>
    public static class Singleton<T> where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    T[] found = Resources.FindObjectsOfTypeAll<T>();
                    instance = found.Length > 0 ? found[0] : null;
                    if (instance == null)
                        instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return instance;
            }
        }

        /// <summary>True while an instance is alive, without creating one.</summary>
        public static bool Exists
        {
            get { return instance != null || Resources.FindObjectsOfTypeAll<T>().Length > 0; }
        }
    }

    /// <summary>
    /// The one instance of a plain logic class. Initializer creates them in a fixed order with
    /// CreateInstance; Instance creates it on first use when nothing has.
    /// </summary>
    public static class LSingleton<T> where T : class
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                    CreateInstance();
                return instance;
            }
        }

        public static bool IsCreated { get { return instance != null; } }

        /// <summary>Creates the instance (once); a second call keeps the first instance.</summary>
        public static void CreateInstance()
        {
            if (instance != null)
                return;
            instance = (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}
