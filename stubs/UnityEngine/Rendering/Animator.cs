// Stand-in for UnityEngine.Animator: a trigger moves to the state of that name, whose normalised time runs in frame time.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        private Dictionary<string, float> lengths = new Dictionary<string, float>();
        private string trigger;
        private string state = "";
        private float stateTime;
        private int lastUpdateFrame = -2;

        public void SetStateLength(string stateName, float seconds) { lengths[stateName] = seconds; }

        public void SetTrigger(string name)
        {
            if (gameObject.activeInHierarchy) trigger = name;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            float length = lengths.TryGetValue(state, out float l) && l > 0f ? l : 1f;
            return new AnimatorStateInfo(stateTime / length);
        }

        /// <summary>
        /// Always false in this stub, unlike Unity, which reports true while a transition between
        /// states runs; layerIndex is ignored here as well.
        /// </summary>
        public bool IsInTransition(int layerIndex) { return false; }

        internal static void UpdateAll(float deltaTime)
        {
            foreach (Animator animator in Engine.Live<Animator>()) animator.Advance(deltaTime);
        }

        private void Advance(float deltaTime)
        {
            if (lastUpdateFrame != Time.frameCount - 1)
            {
                state = "";
                stateTime = 0f;
            }
            lastUpdateFrame = Time.frameCount;
            if (trigger != null)
            {
                state = trigger;
                stateTime = 0f;
                trigger = null;
            }
            stateTime += deltaTime;
        }
    }
}
