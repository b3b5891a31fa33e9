// Stand-in for Unity's 2D physics value types (UnityEngine): body enums, ContactFilter2D, RaycastHit2D, ColliderDistance2D, Collision2D, PhysicsMaterial2D.
namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic }
    public enum CollisionDetectionMode2D { Continuous }
    public enum RigidbodyInterpolation2D { Interpolate }
    [System.Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezeRotation = 4 }
    public enum ForceMode2D { Force }

    /// <summary>The queries here filter nothing, so every filter is the "no filter".</summary>
    public struct ContactFilter2D
    {
        public ContactFilter2D NoFilter() { return this; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 point;
        public Vector2 normal;
        public float distance;
        internal float order;
    }

    public struct ColliderDistance2D
    {
        public float distance;
        /// <summary>Points from the other collider towards this one (the way out when overlapped).</summary>
        public Vector2 normal;
        public bool isOverlapped => distance < 0f;
    }

    public struct ContactPoint2D
    {
        public Vector2 point;
    }

    public class Collision2D
    {
        private readonly ContactPoint2D contact;
        internal Collision2D(Collider2D other, Vector2 point) { collider = other; contact = new ContactPoint2D { point = point }; }
        public Collider2D collider { get; }
        public int contactCount => 1;
        public ContactPoint2D GetContact(int index) { return contact; }
    }

    public class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D(string name) { this.name = name; }
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }
}
