// Stand-in for the Unity engine (not Unity's code): perspective camera and screen projection.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;

        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }

        // The first enabled camera tagged "MainCamera", or null, as in Unity.
        public static Camera main
        {
            get
            {
                foreach (var cam in Object.FindObjectsOfType<Camera>())
                {
                    if (cam.enabled && cam.gameObject.tag == "MainCamera")
                        return cam;
                }
                return null;
            }
        }

        // Pixels from the bottom-left corner; z is the depth along the camera's forward (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 d = position - t.position;
            float x = Vector3.Dot(d, t.rotation * new Vector3(1f, 0f, 0f));
            float y = Vector3.Dot(d, t.rotation * new Vector3(0f, 1f, 0f));
            float z = Vector3.Dot(d, t.rotation * new Vector3(0f, 0f, 1f));
            float w = Screen.width, h = Screen.height;
            float f = 1f / (float)Math.Tan(m_FieldOfView * Math.PI / 360.0);
            return new Vector3((1f + x * f * h / w / z) * 0.5f * w, (1f + y * f / z) * 0.5f * h, z);
        }
    }
}
