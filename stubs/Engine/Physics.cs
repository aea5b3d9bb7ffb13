// Stand-in for the engine's physics queries: Collider (with a radius), Rigidbody, Physics, LayerMask.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // A sphere around the transform's position; isTrigger colliders are skipped by Ignore.
    public class Collider : Component
    {
        public float radius = 0.5f;
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    public class Rigidbody : Component { }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (n >= results.Length) break;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (Vector3.Distance(c.transform.position, position) <= radius + c.radius) results[n++] = c;
            }
            return n;
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers are positions in this list, so UI is layer 1 here. Unity's built-in UI
        /// layer is 5.
        /// </summary>
        static readonly string[] names = { "Default", "UI", "character", "piece", "terrain", "item", "vehicle" };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
                if (NameToLayer(n) is int i && i >= 0) mask |= 1 << i;
            return mask;
        }
    }
}
