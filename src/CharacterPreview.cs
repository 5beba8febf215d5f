/*
 * Builds, on the first Show, an off-scene rig made of a turntable, a preview character, an
 * orthographic camera and a point light, and renders it into a 420×560 RenderTexture exposed as
 * Texture. Later Show calls reuse the rig, rescale it to the appearance's body length and rebuild
 * the character only when the model id changes. Rotate and Orbit turn the turntable and move the
 * camera, Hide deactivates the rig, and Dispose destroys it and releases the texture.
 */
using UnityEngine;

namespace LabScavs
{
    // Preview is rendered into a UI image, not into the play scene camera.
    public sealed class CharacterPreview
    {
        [System.Serializable] sealed class Dimensions { public float bodyHeight; }
        GameObject root, turntable;
        StylizedCharacter actor;
        RenderTexture texture;
        Camera previewCamera;
        float bodyHeight;
        /// <summary>
        /// The tuning height before scaling; bodyHeight is this value times the appearance's length
        /// scale and is recomputed on every Show.
        /// </summary>
        float baseBodyHeight;
        public float Pitch { get; private set; } = 1.3f;
        public float Yaw { get; private set; }
        public Texture Texture => texture;
        public void Rotate(float degrees)
        {
            // Wraps into [0, 360): for example, 350 + 20 gives 10.
            Yaw = Mathf.Repeat(Yaw + degrees, 360);
            if (turntable != null) turntable.transform.localRotation = Quaternion.Euler(0, Yaw, 0);
        }
        public void Orbit(Vector2 delta)
        {
            var tuning = UiTuning.Current.characterPreview;
            // A horizontal drag turns the turntable opposite to delta.x; a vertical drag changes
            // Pitch at the same degrees-per-pixel rate, clamped to ±pitchLimit.
            Rotate(-delta.x * tuning.degreesPerPixel);
            Pitch = Mathf.Clamp(Pitch + delta.y * tuning.degreesPerPixel, -tuning.pitchLimit, tuning.pitchLimit);
            UpdateCamera();
        }

        void UpdateCamera()
        {
            if (previewCamera == null) return;
            var target = Vector3.up * bodyHeight * 0.53f;
            // The camera aims at 53% of body height from 2.2 body heights away, raised by Pitch
            // degrees. For example, with bodyHeight 2 the target is 1.06 up and the distance is
            // 4.4.
            previewCamera.transform.localPosition = target + Quaternion.Euler(-Pitch, 0, 0) * Vector3.forward * (bodyHeight * 2.2f);
            previewCamera.transform.LookAt(root.transform.TransformPoint(target));
        }

        public void Show(WeaponKind weapon) => Show(weapon, null);

        public void Show(WeaponKind weapon, CharacterAppearance appearance)
        {
            // With no graphics device nothing is built, so Texture stays null.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (root == null)
            {
                var baseHeight = JsonUtility.FromJson<Dimensions>(
                    TuningJson.Read("movement-tuning.json")).bodyHeight;
                baseBodyHeight = baseHeight;
                bodyHeight = baseHeight * CharacterSpatialRules.LengthScale(appearance);
                root = new GameObject("Accepted character setup preview");
                root.transform.position = new Vector3(10000, -10000, 10000);
                turntable = new GameObject("Character turntable");
                turntable.transform.SetParent(root.transform, false);
                turntable.layer = 31;
                actor = StylizedCharacter.Create(
                    turntable.transform, bodyHeight, appearance, 31);
                var cameraObject = new GameObject("Preview camera");
                cameraObject.transform.SetParent(root.transform, false);
                // This first placement uses the unscaled height; UpdateCamera replaces it with a
                // placement based on the scaled bodyHeight.
                cameraObject.transform.localPosition = new Vector3(0, baseHeight * 0.58f,
                    baseHeight * 2.2f);
                cameraObject.transform.LookAt(root.transform.position + Vector3.up * baseHeight * 0.53f);
                var camera = cameraObject.AddComponent<Camera>();
                previewCamera = camera;
                camera.orthographic = true;
                camera.orthographicSize = baseHeight * 0.66f;
                // int.MinValue has only bit 31 set, so the camera sees only layer 31, the layer of
                // the turntable and the preview character; the light below is limited the same
                // way.
                camera.cullingMask = int.MinValue;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = UiTheme.Surface;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 12;
                camera.allowHDR = false;
                UpdateCamera();
                texture = new RenderTexture(420, 560, 24);
                texture.Create();
                camera.targetTexture = texture;
                var lightObject = new GameObject("Preview fill");
                lightObject.transform.SetParent(root.transform, false);
                lightObject.transform.localPosition = new Vector3(-2, 3, 2);
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.92f, 0.79f);
                light.intensity = 2f;
                light.range = 7;
                light.cullingMask = int.MinValue;
            }
            root.SetActive(true);
            bodyHeight = baseBodyHeight * CharacterSpatialRules.LengthScale(appearance);
            // Destroy is deferred to the end of the frame, but actor is cleared at once so the
            // next block builds the new model.
            if (actor != null && actor.ModelId != CharacterSpatialRules.Model(appearance).id)
            {
                // Preview-only: switching characters in Setup must never touch the
                // PlayerCharacter authoring prefab or the other player's production actor.
                Object.Destroy(actor.gameObject);
                actor = null;
            }
            if (actor == null)
                actor = StylizedCharacter.Create(
                    turntable.transform, bodyHeight, appearance, 31);
            // Orthographic size is half the view height, so the view spans 1.32 body heights.
            previewCamera.orthographicSize = bodyHeight * 0.66f;
            UpdateCamera();
            if (actor != null)
            {
                // Appearance, weapon and idle pose are reapplied on every Show, even when the
                // character was kept.
                actor.Apply(appearance);
                actor.Weapon(weapon);
                actor.IdlePreview();
            }
        }

        public void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        public void Dispose()
        {
            if (root != null) Object.Destroy(root);
            if (texture != null)
            {
                // The GPU texture is released before the asset is destroyed.
                texture.Release();
                Object.Destroy(texture);
            }
        }
    }
}
