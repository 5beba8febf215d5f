/*
 * Client-side flat mesh for priest area skills. Sanctuary draws a full disk that lasts its
 * duration. Other skills draw a thin ring front that grows at projectileSpeed until it reaches the
 * radius. On each redraw, segments whose direction hits a wall closer than the front are dropped,
 * so walls cut the wave. Update advances the front and destroys the object when the caster is
 * gone, dead or has left the room, the round changes, combat is off outside practice learning, or
 * time runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    public sealed class PriestAreaVisual : MonoBehaviour
    {
        private RoomMember source; private NetworkRoom room; private int round; private float radius, speed, duration, age, height; private bool sanctuary;
        private Mesh mesh; private Material material; private MeshRenderer surface;
        private readonly List<Vector3> vertices = new(); private readonly List<int> indices = new();
        public int VisibleSegments { get; private set; }
        public void Initialize(RoomMember caster, SkillDefinition skill, int rank) {
            source = caster; room = caster.Room; round = room.Round; radius = skill.Number("radius", rank); sanctuary = skill.id == PriestSkills.Sanctuary;
            // A wave lives exactly as long as its front needs to reach the radius: radius 6 at
            // speed 12 lasts 0.5 s.
            duration = sanctuary ? skill.Number("duration", rank) : radius / skill.Number("projectileSpeed", rank); speed = sanctuary ? 0 : skill.Number("projectileSpeed", rank);
            height = caster.GetComponent<NetworkPlayer>().Tuning.attackHeight;
            mesh = new Mesh(); GetOrAdd<MeshFilter>().sharedMesh = mesh;
            surface = GetOrAdd<MeshRenderer>(); material = CombatEffectMaterial.Create();
            material.SetColor("_BaseColor", PriestVisuals.Color(skill.id == PriestSkills.Nova)); surface.sharedMaterial = material;
            // Sanctuary starts fully drawn, while a wave starts at zero.
            DrawFront(sanctuary ? radius : 0);
        }
        private T GetOrAdd<T>() where T:Component { var current = GetComponent<T>(); return current != null ? current : gameObject.AddComponent<T>(); }
        public void DrawFront(float front) {
            vertices.Clear(); indices.Clear(); VisibleSegments = 0;
            var segments = SkillCatalog.Current.Data.priest.waveVisualSegments;
            var tuning = source.GetComponent<NetworkPlayer>().Tuning;
            var lift = SkillCatalog.Current.Data.presentation.lineWidth;
            for (var i = 0; i < segments; i++) {
                var a = i * Mathf.PI * 2 / segments; var b = (i + 1) * Mathf.PI * 2 / segments;
                var a0 = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)); var a1 = new Vector3(Mathf.Sin(b), 0, Mathf.Cos(b));
                if (!sanctuary) {
                    // The clear distance is the nearest wall found along the segment's two edges
                    // and its midpoint. The segment vanishes once the front passes it.
                    var cleared = radius;
                    foreach (var direction in new[] { a0, (a0 + a1).normalized, a1 })
                        cleared = Mathf.Min(cleared, SkillTargets.WallDistance(transform.position + Vector3.up * height, direction, radius, tuning));
                    if (front > cleared) continue;
                }
                var first = vertices.Count;
                // A wave is a band one lift wide behind the front, so front 3 with lift 0.05 spans
                // 2.95 to 3. Sanctuary fills from the center.
                var inner = sanctuary ? 0 : Mathf.Max(0, front - lift);
                vertices.Add(a0 * inner + Vector3.up * lift); vertices.Add(a0 * front + Vector3.up * lift);
                vertices.Add(a1 * front + Vector3.up * lift); vertices.Add(a1 * inner + Vector3.up * lift);
                // Two triangles per segment quad.
                indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                VisibleSegments++;
            }
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
            // Redrawing sanctuary also resets its color to the light color with sanctuaryAlpha.
            if (sanctuary) { var color = PriestVisuals.Color(false); color.a = SkillCatalog.Current.Data.priest.sanctuaryAlpha; material.SetColor("_BaseColor", color); }
        }
        private void Update() {
            age += Time.deltaTime;
            if (source == null || !source.IsSpawned || source.Room != room || source.Health <= 0 || room.Round != round || (!room.PracticeLearning && !RoomRules.CombatEffectsAllowed(room)) || age >= duration) { Destroy(gameObject); return; }
            // With combat off during practice learning, the effect keeps running but is hidden.
            surface.enabled = RoomRules.CombatEffectsAllowed(room);
            if (!sanctuary) DrawFront(age * speed);
        }
        /// <summary>
        /// The mesh and material belong to this instance only, so they are freed with it.
        /// </summary>
        private void OnDestroy() { if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }
    }
}
