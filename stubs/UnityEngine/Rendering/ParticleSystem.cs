// Stand-in for UnityEngine.ParticleSystem: whether it is emitting; it plays on awake until stopped.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        private bool playing = true;

        public bool isPlaying { get { return playing && gameObject.activeInHierarchy; } }

        public void Play() { playing = true; }
        public void Stop() { playing = false; }
    }
}
