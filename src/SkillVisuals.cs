using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// Aim previews and warrior effects. Lines are in the object's local space on the XZ plane,
    /// so callers place and turn the returned object. Every effect sits on the Ignore Raycast
    /// layer and carries no collider.
    /// </summary>
    public static class SkillVisuals
    {
        /// <summary>
        /// Created once and shared by every line; colours come from the renderers.
        /// </summary>
        static Material lineMaterial;
        static SkillPresentation Presentation => SkillCatalog.Current.Data.presentation;

        static Material LineMaterial()
        {
            if (lineMaterial == null) lineMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Skill preview lines" };
            return lineMaterial;
        }

        static LineRenderer Line(string name, Color color, int points)
        {
            var go = new GameObject(name); go.layer = 2;
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.loop = true;
            line.sharedMaterial = LineMaterial();
            line.startWidth = line.endWidth = Presentation.lineWidth;
            line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            line.positionCount = points;
            return line;
        }

        /// <summary>
        /// A circle of circleSegments points in the XZ plane. With a parent the ring is attached
        /// and lifted by lineWidth above the parent's origin.
        /// </summary>
        static GameObject Ring(string name, float radius, Color color, Transform parent = null)
        {
            var line = Line(name, color, Presentation.circleSegments);
            for (int i = 0; i < line.positionCount; i++)
            {
                float a = Mathf.PI * 2 * i / line.positionCount;
                line.SetPosition(i, new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius));
            }
            if (parent != null)
            {
                line.transform.SetParent(parent, false);
                line.transform.localPosition = Vector3.up * Presentation.lineWidth;
            }
            return line.gameObject;
        }

        /// <summary>
        /// Sector from the origin out to range along +Z, angle degrees wide, closed back to the
        /// origin. The arc gets circleSegments points per full turn, at least two.
        /// </summary>
        public static GameObject ConeAim(float range, float angle)
        {
            int arc = Mathf.Max(2, Mathf.CeilToInt(Presentation.circleSegments * Mathf.Clamp(angle, 0, 360) / 360f) + 1);
            var line = Line("Cone aim", HunterVisualsHelper.Color(Presentation.targetColor), arc + 1);
            line.SetPosition(0, Vector3.zero);
            for (int i = 0; i < arc; i++)
                line.SetPosition(i + 1, Quaternion.AngleAxis(Mathf.Lerp(-angle * .5f, angle * .5f, i / (float)(arc - 1)), Vector3.up) * Vector3.forward * range);
            return line.gameObject;
        }

        /// <summary>
        /// Corridor halfWidth either side of +Z, from the origin out to range.
        /// </summary>
        public static GameObject FreeAim(float range, float halfWidth)
        {
            var line = Line("Free aim", HunterVisualsHelper.Color(Presentation.targetColor), 4);
            line.SetPositions(new[] { new Vector3(-halfWidth, 0, 0), new Vector3(-halfWidth, 0, range), new Vector3(halfWidth, 0, range), new Vector3(halfWidth, 0, 0) });
            return line.gameObject;
        }

        /// <summary>
        /// An empty range ring; UpdateLegalRange places it and sets its radius.
        /// </summary>
        public static GameObject LegalRange() => Line("Legal range", Color.white, Presentation.circleSegments).gameObject;

        /// <summary>
        /// Centres the ring on the member, lifted by lineWidth, and sets each point at range. With
        /// clipWalls each point stops at the nearest wall in its direction, measured at attack
        /// height, so the ring shows where the skill can actually reach.
        /// </summary>
        public static void UpdateLegalRange(GameObject preview, RoomMember member, float range, bool clipWalls)
        {
            var line = preview.GetComponent<LineRenderer>();
            preview.transform.SetPositionAndRotation(member.transform.position + Vector3.up * Presentation.lineWidth, Quaternion.identity);
            line.loop = true;
            line.positionCount = Presentation.circleSegments;
            for (int i = 0; i < line.positionCount; i++)
            {
                float a = Mathf.PI * 2 * i / line.positionCount;
                var direction = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                line.SetPosition(i, direction * (clipWalls ? SkillTargets.WallDistance(member, direction, range) : range));
            }
        }

        /// <summary>
        /// Highlight ring for the chosen target; the caller moves it onto the target.
        /// </summary>
        public static GameObject Target() => Ring("Target highlight", Presentation.targetRadius, HunterVisualsHelper.Color(Presentation.targetColor));

        /// <summary>
        /// The taunt icon, tauntHeight above the unit. The caller turns it to face the camera.
        /// </summary>
        public static GameObject Anger(Transform parent)
        {
            var go = new GameObject("Taunt anger", typeof(MeshFilter), typeof(MeshRenderer)); go.layer = 2;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * Presentation.tauntHeight;
            // A quad half a unit across, facing -Z like a camera-facing sprite.
            var mesh = new Mesh { name = "Taunt anger" };
            mesh.vertices = new[] { new Vector3(-.25f, -.25f, 0), new Vector3(-.25f, .25f, 0), new Vector3(.25f, .25f, 0), new Vector3(.25f, -.25f, 0) };
            mesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Taunt anger" };
            var icon = SkillUi.Icon(Presentation.tauntStatusIcon);
            if (icon != null) material.SetTexture("_BaseMap", icon);
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return go;
        }

        public static GameObject Rage(Transform parent) => Ring("Rage ring", Presentation.rageRadius, HunterVisualsHelper.Color(Presentation.warriorColor), parent);

        /// <summary>
        /// The trail follows the unit's feet and fades out over rushTrailSeconds. The caller
        /// switches emitting on while the unit moves.
        /// </summary>
        public static TrailRenderer Rush(Transform parent)
        {
            var go = new GameObject("Rush trail"); go.layer = 2;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * Presentation.lineWidth;
            var trail = go.AddComponent<TrailRenderer>();
            var color = HunterVisualsHelper.Color(Presentation.warriorColor);
            trail.time = Presentation.rushTrailSeconds;
            trail.startWidth = Presentation.rushTrailWidth; trail.endWidth = 0;
            trail.startColor = color; color.a = 0; trail.endColor = color;
            trail.sharedMaterial = LineMaterial();
            trail.shadowCastingMode = ShadowCastingMode.Off; trail.receiveShadows = false;
            trail.emitting = false;
            return trail;
        }

        public static GameObject StormRing(Transform parent, float radius) => Ring("Blade storm ring", radius, HunterVisualsHelper.Color(Presentation.warriorColor), parent);

        public static GameObject LastStand(Transform parent) => Ring("Last stand ring", Presentation.lastStandRadius, HunterVisualsHelper.Color(Presentation.shieldColor), parent);

        /// <summary>
        /// A translucent sphere of shieldRadius centred height above the unit's origin.
        /// </summary>
        public static GameObject Shield(Transform parent, float height)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere); go.name = "Shield bubble"; go.layer = 2;
            var collider = go.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * height;
            go.transform.localScale = Vector3.one * Presentation.shieldRadius * 2;
            var color = HunterVisualsHelper.Color(Presentation.shieldColor); color.a = Presentation.shieldOpacity;
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Shield bubble" };
            material.SetColor("_BaseColor", color);
            var renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// A spinning ring of blades attached to the unit; it removes itself after
        /// whirlwindSeconds. Nothing is built without a graphics device.
        /// </summary>
        public static void Whirlwind(Transform parent, float radius, bool skill, bool empowered)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var go = new GameObject("Whirlwind"); go.layer = 2;
            go.transform.SetParent(parent, false);
            go.AddComponent<WhirlwindVisual>().Initialize(radius, skill, empowered);
        }

        /// <summary>
        /// The shield bash sector on the ground, shown for bashSeconds. Nothing is built without a
        /// graphics device.
        /// </summary>
        public static void Bash(Vector3 position, Vector3 direction, float radius, float angle)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var cone = ConeAim(radius, angle); cone.name = "Shield bash";
            var line = cone.GetComponent<LineRenderer>();
            line.startColor = line.endColor = HunterVisualsHelper.Color(Presentation.shieldColor);
            cone.transform.SetPositionAndRotation(position + Vector3.up * Presentation.lineWidth, Quaternion.LookRotation(direction));
            Object.Destroy(cone, Presentation.bashSeconds);
        }
    }
}
