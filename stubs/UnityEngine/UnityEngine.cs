// Stand-in for the Unity engine (UnityEngine.dll): only the members that the SDKs and the examples call.
// Unity itself is not rebuilt here; this lets the SDK code run outside the editor.

namespace UnityEngine
{
    /// <summary>
    /// A scene object; the SDKs only touch its transform.
    /// </summary>
    public class GameObject
    {
        /// <summary>
        /// The object's position and rotation.
        /// </summary>
        public Transform transform = new Transform();
    }

    /// <summary>
    /// Position and rotation of a GameObject.
    /// </summary>
    public class Transform
    {
        /// <summary>
        /// World position.
        /// </summary>
        public Vector3 position;

        /// <summary>
        /// World rotation.
        /// </summary>
        public Quaternion rotation = new Quaternion(0, 0, 0, 1);
    }

    /// <summary>
    /// A 3D vector.
    /// </summary>
    public struct Vector3
    {
        /// <summary>
        /// Components.
        /// </summary>
        public float x, y, z;

        /// <summary>
        /// Builds a vector from its components.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// A rotation quaternion (x, y, z, w).
    /// </summary>
    public struct Quaternion
    {
        /// <summary>
        /// Components.
        /// </summary>
        public float x, y, z, w;

        /// <summary>
        /// Builds a quaternion from its components.
        /// </summary>
        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// Hamilton product: the rotation rhs followed by lhs.
        /// </summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }
    }
}
