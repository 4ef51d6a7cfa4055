/*
 * Queues actions from any thread and runs them later in this component's Update, on Unity's main
 * thread.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Launcher.Utils
{
    public class Dispatcher : MonoBehaviour
    {
        /// <summary>
        /// Guarded by locking the list itself, since InvokeAction and Update may run on different
        /// threads.
        /// </summary>
        private readonly List<UnityAction> pendingActions = new List<UnityAction>();

        public void InvokeAction(UnityAction action)
        {
            lock (pendingActions)
            {
                pendingActions.Add(action);
            }
        }

        private void Update()
        {
            UnityAction[] actions;
            lock (pendingActions)
            {
                if (pendingActions.Count == 0)
                    return;

                // The batch is copied and cleared under the lock, then run outside it. Actions
                // that enqueue more work therefore neither deadlock nor run until the next frame.
                actions = pendingActions.ToArray();
                pendingActions.Clear();
            }

            foreach (var action in actions)
            {
                action.SafeInvoke();
            }
        }
    }
}
