using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Launcher.Utils
{
    public class Dispatcher : MonoBehaviour
    {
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
            lock (pendingActions)
            {
                if (pendingActions.Count == 0)
                    return;

                foreach (var action in pendingActions)
                {
                    action.SafeInvoke();
                }
                pendingActions.Clear();
            }
        }
    }
}
