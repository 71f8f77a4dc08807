// Stand-in for the Unity engine: the clock the host advances, coroutines, box colliders and physics queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>The host's frame: moves the clock on, then resumes every coroutine that is due.</summary>
        public static void Advance(float seconds)
        {
            time += seconds;
            Timer.Resume();
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_wakeTime;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    internal static class Timer
    {
        static readonly List<Coroutine> s_running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            s_running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c) => s_running.Remove(c);

        internal static void StopAll(Component owner) => s_running.RemoveAll(c => c.m_owner == (Object)owner);

        static void Step(Coroutine c)
        {
            // Only the owner's destruction ends a routine here. Unity also stops an object's
            // coroutines when that object is deactivated.
            if (!c.m_owner || !c.m_routine.MoveNext())
            {
                s_running.Remove(c);
                return;
            }
            c.m_wakeTime = Time.time + (c.m_routine.Current is WaitForSeconds w ? w.m_seconds : 0f);
        }

        internal static void Resume()
        {
            foreach (Coroutine c in s_running.Where(c => c.m_wakeTime <= Time.time).ToList())
                if (s_running.Contains(c)) Step(c);
        }
    }

    /// <summary>A box collider: its center and size are relative to its object's position (rotation is not applied).</summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Vector3 Min => transform.position + center - size * 0.5f;
        internal Vector3 Max => transform.position + center + size * 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
    }

    public struct LayerMask
    {
        /// <summary>The game's layer names (project settings).</summary>
        static readonly string[] s_layers = new string[32];

        static LayerMask()
        {
            s_layers[0] = "Default";
            s_layers[9] = "character";
            s_layers[10] = "piece";
            s_layers[12] = "item";
            s_layers[28] = "vehicle";
            s_layers[29] = "smoke";
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public class Physics
    {
        /// <summary>The game's collision matrix: items pass through vehicles (item 12, vehicle 28).</summary>
        static readonly HashSet<(int, int)> s_ignoredLayers = new() { (12, 28) };
        static readonly HashSet<(Collider, Collider)> s_ignoredPairs = new();

        static IEnumerable<Collider> Colliders(int mask) => GameObject.All
            .Where(go => go.activeSelf && !go.transform.root.gameObject.m_asset && (mask & 1 << go.layer) != 0)
            .SelectMany(go => go.GetComponents<Collider>());

        static (int, int) Layers(int a, int b) => (Math.Min(a, b), Math.Max(a, b));

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            if (ignore) s_ignoredLayers.Add(Layers(layer1, layer2));
            else s_ignoredLayers.Remove(Layers(layer1, layer2));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_ignoredLayers.Contains(Layers(layer1, layer2));

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            s_ignoredPairs.Remove((collider1, collider2));
            s_ignoredPairs.Remove((collider2, collider1));
            if (ignore) s_ignoredPairs.Add((collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            s_ignoredPairs.Contains((collider1, collider2)) || s_ignoredPairs.Contains((collider2, collider1));

        /// <summary>The host reports that two colliders touched: each side's scripts get OnCollisionEnter unless the pair is ignored.</summary>
        public static void ReportCollision(Collider a, Collider b)
        {
            if (GetIgnoreCollision(a, b) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) return;
            foreach (MonoBehaviour m in a.gameObject.GetComponents<MonoBehaviour>())
                Object.SendMessage(m, "OnCollisionEnter", new Collision { collider = b });
            foreach (MonoBehaviour m in b.gameObject.GetComponents<MonoBehaviour>())
                Object.SendMessage(m, "OnCollisionEnter", new Collision { collider = a });
        }

        /// <summary>Axis-aligned boxes: the orientation is not applied.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            Vector3 min = center - halfExtents, max = center + halfExtents;
            int count = 0;
            foreach (Collider c in Colliders(mask))
            {
                if (count == results.Length) break;
                if (c.Min.x <= max.x && c.Max.x >= min.x && c.Min.y <= max.y && c.Max.y >= min.y && c.Min.z <= max.z && c.Max.z >= min.z)
                    results[count++] = c;
            }
            return count;
        }

        /// <summary>The nearest box the ray enters within maxDistance; boxes that hold the origin are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (Collider c in Colliders(layerMask))
            {
                float enter = 0f, exit = float.MaxValue;
                float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
                float[] lo = { c.Min.x, c.Min.y, c.Min.z }, hi = { c.Max.x, c.Max.y, c.Max.z };
                bool inside = true;
                for (int i = 0; i < 3; i++)
                {
                    inside &= o[i] > lo[i] && o[i] < hi[i];
                    if (d[i] == 0f)
                    {
                        if (o[i] < lo[i] || o[i] > hi[i]) exit = -1f;
                        continue;
                    }
                    // Distances and the maxDistance limit are measured here in multiples of the
                    // direction's length. Unity normalizes the direction and reports hit distances
                    // in world units.
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (!inside && enter <= exit && enter <= best)
                {
                    best = enter;
                    hitInfo = new RaycastHit { collider = c, distance = enter };
                }
            }
            return hitInfo.collider != null;
        }
    }

    public sealed class ParticleSystem : Component
    {
        int m_maxParticles = 1000;

        public MainModule main => new(this);

        public struct MainModule
        {
            readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system) => m_system = system;

            public int maxParticles
            {
                get => m_system.m_maxParticles;
                set => m_system.m_maxParticles = value;
            }
        }
    }
}
