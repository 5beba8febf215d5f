/*
 * Wraps a JSON string as a Netcode-serializable value that compares by ordinal text and treats
 * null as empty, plus pointer geometry for equipment icons.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public struct EquipmentJsonState : INetworkSerializable, IEquatable<EquipmentJsonState>
    {
        string json;

        public EquipmentJsonState(string value) { json = value ?? ""; }
        public bool IsEmpty => string.IsNullOrEmpty(json);
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // A default struct holds null, so the writer sends an empty string in its place.
            if (serializer.IsWriter && json == null) json = "";
            serializer.SerializeValue(ref json, false);
        }
        public bool Equals(EquipmentJsonState other)
        {
            // Null and empty compare equal here, and the hash code uses the same normalization.
            return string.Equals(json ?? "", other.json ?? "", StringComparison.Ordinal);
        }
        public override bool Equals(object other) { return other is EquipmentJsonState state && Equals(state); }
        public override int GetHashCode() { return (json ?? "").GetHashCode(); }
        public override string ToString() { return json ?? ""; }
    }

    public static class EquipmentUiPointer
    {
        public static bool ContainsIcon(Rect icon, Vector2 point)
        {
            // Inclusive diamond edge for 50x50 logical cells.
            if (icon.width <= 0 || icon.height <= 0) return false;
            // Diamond test; for a 50x50 icon at (0,0), the point (45,25) scores 0.8 and is inside,
            // while (3,3) scores 1.76 and is outside.
            return Mathf.Abs(point.x - icon.center.x) / (icon.width * .5f) + Mathf.Abs(point.y - icon.center.y) / (icon.height * .5f) <= 1;
        }
        public static bool ShowDetails(Rect icon, Vector2 point, bool visible, bool focused, bool dragging)
        {
            return visible && focused && !dragging && ContainsIcon(icon, point);
        }
        public static Rect BagIcon(Rect cell)
        {
            return new Rect(cell.center.x - 25f, cell.y + 4f, 50f, 50f);
        }

        public static Rect DragIcon(Rect viewport, Vector2 point)
        {
            var icon = 50f;
            var x = point.x + 12; var y = point.y + 12;
            // The icon flips to the other side of the pointer near the far edges; for example, in
            // an 800x600 viewport a pointer at (790,590) gives the rectangle (728,528,50,50).
            if (x + icon > viewport.xMax - 4) x = point.x - icon - 12;
            if (y + icon > viewport.yMax - 4) y = point.y - icon - 12;
            return new Rect(Mathf.Clamp(x, viewport.xMin + 4, Mathf.Max(viewport.xMin + 4, viewport.xMax - icon - 4)), Mathf.Clamp(y, viewport.yMin + 4, Mathf.Max(viewport.yMin + 4, viewport.yMax - icon - 4)), icon, icon);
        }
    }
}
