// Stand-in for the Unity engine (not Unity's code): renderers, property blocks, trails and particle systems.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public float GetFloat(string name)
        {
            return floats.TryGetValue(name, out float value) ? value : 0f;
        }

        public void Clear()
        {
            floats.Clear();
        }

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.floats.Clear();
            foreach (var pair in floats)
                other.floats[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Bounds m_LocalBounds;
        [NonSerialized] private MaterialPropertyBlock block;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        // There is no mesh: the local bounds stand for it (empty unless set).
        public Bounds localBounds { get { return m_LocalBounds; } set { m_LocalBounds = value; } }

        public Bounds bounds
        {
            get
            {
                Vector3 c = m_LocalBounds.center, e = m_LocalBounds.size * 0.5f;
                var world = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            block = block ?? new MaterialPropertyBlock();
            properties.CopyTo(block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null)
                block.CopyTo(dest);
            else
                dest.Clear();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Points are taken once per physics step with no minimum spacing, whereas Unity adds trail
        /// vertices as the object moves, spaced by minVertexDistance.
        /// </summary>
        [SerializeField] private float m_Time = 5f;
        [SerializeField] private bool m_Emitting = true;
        [NonSerialized] private readonly List<(Vector3, float)> points = new List<(Vector3, float)>();

        public float time { get { return m_Time; } set { m_Time = value; } }
        public bool emitting { get { return m_Emitting; } set { m_Emitting = value; } }

        public void Clear()
        {
            points.Clear();
        }

        // Called at each physics step: keeps the positions of the last `time` seconds.
        internal void Record()
        {
            float now = Time.time;
            points.RemoveAll(p => now - p.Item2 > m_Time);
            if (enabled && m_Emitting)
                points.Add((transform.position, now));
        }
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private float m_StartLifetime = 5f;
        [NonSerialized] private bool emitting, alive;
        [NonSerialized] private float stoppedAt;

        // After StopEmitting the system keeps playing until its last particles have died.
        public bool isPlaying { get { return emitting || (alive && Time.time - stoppedAt < m_StartLifetime); } }
        public bool isEmitting { get { return emitting; } }

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.gameObject.activeInHierarchy)
                    ps.emitting = ps.alive = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.emitting)
                    ps.stoppedAt = Time.time;
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    ps.alive = false;
            }
        }

        ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }
    }
}
