// Stand-in for UnityEngine.Rigidbody: no dynamics; its presence (and detectCollisions) lets triggers report.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
    }
}
