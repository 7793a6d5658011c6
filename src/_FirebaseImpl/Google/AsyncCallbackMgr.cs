/*
 * Runs Task continuations on Unity's main thread. Background completions put actions into a locked
 * static queue, and a persistent Checker object drains and runs them in its Update, so ForceInit
 * must have created that object before anything queued will run. With a positive timeout, each
 * continuation is also stored under a unique key with a deadline. Whichever comes first, task
 * completion or Update finding the deadline passed, removes the entry and queues the action, so it
 * runs once, possibly with a task that is not yet complete.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvFirebase;

namespace  _FirebaseImpl.Google
{
	// Let you mimic FB's Task.ContinueOnMainThread
	public static class AsyncCallbackMgr
	{
		public static void ForceInit() 
        {
			var inst = UnityEngine.Object.FindObjectOfType<Checker>();
			if (inst == null) {
				new GameObject("AsyncCallbackMgr", typeof(Checker));
			}
		}
		
		public static void ContinueOnMainThreadWith(this Task task, Action<Task> continueWith, int timeOut = 15) 
        {
			task.ContinueOnMainThreadWithInternal(()=> {
				continueWith(task);
			}, timeOut);
		}

		public static void ContinueOnMainThreadWith<T>(this Task<T> task, Action<Task<T>> continueWith, int timeOut = 15) 
        {
			task.ContinueOnMainThreadWithInternal(()=> {
				continueWith(task);
			}, timeOut);
		}

		private class Checker : MonoBehaviour 
		{
			private Queue<Action> tempQueue = new Queue<Action>();
			private List<int> timedOutEntryKeys = new List<int>(); // per-frame temp storage

			private void Awake() 
			{
				GameObject.DontDestroyOnLoad(gameObject);
			}
			
			private void Update() 
			{
				var now = DateTime.Now;

				lock (actionsByEntryKey) {	
					foreach(var kv in actionsByEntryKey) {
						// timed out			
						if (kv.Value.TimeOutTime < now) {
							lock (queuedActions) {
								queuedActions.Enqueue(kv.Value.Action);
							}
							timedOutEntryKeys.Add(kv.Key);	
						}
					}
					// Keys are removed after the loop because changing a Dictionary while
					// enumerating it throws.
					foreach (var entryKey in timedOutEntryKeys) {
						actionsByEntryKey.Remove(entryKey);
					}
				}
				timedOutEntryKeys.Clear();

				// there is a potential deadlock issue for single locking
				lock (queuedActions) {
					while (queuedActions.Count > 0) {
						tempQueue.Enqueue(queuedActions.Dequeue());
					}				
				}
				// Actions run after the lock is released, so background threads can keep
				// enqueueing while they execute.
				while (tempQueue.Count > 0) {
					tempQueue.Dequeue()();
				}
			}
		}
		
		private struct ActionEntry
		{
			public Action Action;
			public DateTime TimeOutTime;
		}

		public static void Enqueue(Action action) 
		{
			lock (queuedActions) {
				queuedActions.Enqueue(action);
			}
		}

		private static void ContinueOnMainThreadWithInternal(this Task task, Action continueWith, int timeOut = 15) 
		{
			if (timeOut > 0) 
			{
				// Each registration has an entry of its own, so every continuation on one task runs.
				var entryKey = System.Threading.Interlocked.Increment(ref lastEntryKey);
				// Example: timeOut 15 sets the deadline 15 seconds from now; if the task ends at 3
				// seconds its continuation queues the action, otherwise Update queues it at 15 and
				// the later completion finds no entry.
				var ae = new ActionEntry()
				{
					Action = continueWith,
					TimeOutTime = DateTime.Now + new TimeSpan(0, 0, timeOut)
				};

				lock (actionsByEntryKey) {
					actionsByEntryKey[entryKey] = ae;
				}

				task.ContinueWith((t)=> 
				{
					lock (actionsByEntryKey) {
						ActionEntry v;
						if (actionsByEntryKey.TryGetValue(entryKey, out v)) {
							actionsByEntryKey.Remove(entryKey);
							lock (queuedActions) {
								queuedActions.Enqueue(v.Action);
							}
						}
					}
				});
			}
			else 
			{
				task.ContinueWith((t)=>  {
					lock (queuedActions) {
						queuedActions.Enqueue(continueWith);
					}
				});
			}
		}	

		/// <summary>
		/// Lock order is always actionsByEntryKey, then queuedActions.
		/// </summary>
		private static Queue<Action> queuedActions = new Queue<Action>();
		private static Dictionary<int, ActionEntry> actionsByEntryKey = new Dictionary<int, ActionEntry>();
		private static int lastEntryKey;
	}
}
