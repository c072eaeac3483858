// Stand-in for the Unity engine's player loop: a host calls FrameLoop.RunFrame to run one frame.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        /// <summary>
        /// Advances the real-time clock by deltaTime, runs Start (once) and Update on every active
        /// behaviour, then resumes the coroutines whose wait is over.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    MonoBehaviour.Invoke(b, "Start");
                }
                MonoBehaviour.Invoke(b, "Update");
            }
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (!co.Step()) s_coroutines.Remove(co);
            }
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        /// <summary>Resumes the routine unless it is waiting; false once it has finished.</summary>
        internal bool Step()
        {
            var wait = m_routine.Current as CustomYieldInstruction;
            if (wait != null && wait.keepWaiting) return true;
            return m_owner != null && m_routine.MoveNext();
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;

        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }

        public override bool keepWaiting { get { return Time.realtimeSinceStartup < m_until; } }
    }
}
