/*
 * Lets other threads hand coroutines to Unity's main thread. Callers queue them under a lock, and
 * Update starts every queued one each frame. The queue is static, so an active instance must exist
 * for anything to run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ElmeNex.Neuron
{
    [DisallowMultipleComponent]
    public class GGMainThreadDispatcher : MonoBehaviour
    {
        static Queue<IEnumerator> _coroutineQueue = new Queue<IEnumerator>();
        static object _lock = new object();
        
        public void Update()
        {
            // StartCoroutine runs each coroutine up to its first yield while the lock is still
            // held.
            lock (_lock)
            {
                while (_coroutineQueue.Count > 0)
                {
                    StartCoroutine(_coroutineQueue.Dequeue());
                }
            }
        }

        public static void ExecuteCoroutineOnMainThread(IEnumerator coroutine)
        {
            lock (_lock)
            {
                _coroutineQueue.Enqueue(coroutine);
            }
        }
    }

}
