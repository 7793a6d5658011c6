// Runs coroutines for code that is not a component, on one hidden GameObject kept across scenes.
using System.Collections;
using UnityEngine;

namespace _FirebaseImpl
{
    public class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner inst;

        public static void Run(IEnumerator routine)
        {
            // Unity's == treats a destroyed runner as null, so a new one is made after it is gone.
            if (inst == null)
            {
                var go = new GameObject("_FirebaseImpl.CoroutineRunner");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<CoroutineRunner>();
            }
            inst.StartCoroutine(routine);
        }
    }
}
