// Stand-in of UnityEngine.Plane: a unit normal and a distance from the origin; ray casts onto it.
namespace UnityEngine
{
    public partial struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        // enter is the distance along the ray; false for rays parallel to the plane or pointing
        // away from it (enter is then 0 or negative).
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, m_Normal);
            float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(along, 0f)) { enter = 0f; return false; }
            enter = toPlane / along;
            return enter > 0f;
        }
    }
}
