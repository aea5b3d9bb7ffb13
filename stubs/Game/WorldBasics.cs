// Stand-in for the game's small world helpers (Vector2i, Utils, StringExtensionMethods).
using System.Text.RegularExpressions;
using UnityEngine;

public partial struct Vector2i : System.IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class Utils
{
    // The prefab's name: an instance's name without the "(Clone)" the engine appends.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return System.MathF.Sqrt(x * x + z * z);
    }

    // Depth-first search below the parent for a child of that name.
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }
}

public static partial class StringExtensionMethods
{
    static readonly Regex RichTextTag = new Regex("<[^>]*>");

    public static string RemoveRichTextTags(this string text) => RichTextTag.Replace(text, "");
}
