/*
 * Keeps the behaviour given to Init and starts coroutines on it for code that has none; Init must
 * run first.
 */
using UnityEngine;
using System.Collections;

namespace GameClient
{
    public static class AppInterface
    {
        private static MonoBehaviour _behaviour = null;

        public static void Init(MonoBehaviour behaviour)
        {
            _behaviour = behaviour;
        }

        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            return _behaviour.StartCoroutine(routine);
        }
    }
}
