/*
 * Runs an action once its predicate returns true. The predicate is checked at once when
 * registered, then once per frame in Update until it passes. Setting IsQuitting stops all further
 * polling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Launcher.Utils
{
    public class Executor : MonoBehaviour
    {
        private readonly List<ConditionalAction> conditionalActions = new List<ConditionalAction>();
        private bool isQuitting;

        public bool IsQuitting
        {
            get => isQuitting;
            set => isQuitting = value;
        }

        private class ConditionalAction
        {
            public ConditionalAction(Func<bool> check, UnityAction action)
            {
                Check = check;
                Action = action;
            }

            public Func<bool> Check { get; private set; }
            public UnityAction Action { get; private set; }
        }

        /// <summary>
        /// If the condition already holds, the action runs synchronously here and is never stored.
        /// </summary>
        public void OnCondition(Func<bool> conditionCheck, UnityAction action)
        {
            if (conditionCheck())
            {
                action();
                return;
            }
            conditionalActions.Add(new ConditionalAction(conditionCheck, action));
        }

        private void Update()
        {
            if (conditionalActions.Count == 0 || IsQuitting)
                return;

            // All checks run before any action, so an action that changes state cannot affect
            // which checks pass this frame. Matches then run in registration order.
            var found = conditionalActions.FindAll(a => a.Check());
            if (found.Count == 0)
                return;

            foreach (var conditionalAction in found)
            {
                // Removing the entry before invoking it means each action runs at most once, even
                // if it registers new conditions.
                conditionalActions.Remove(conditionalAction);
                conditionalAction.Action();
            }
        }
    }
}
