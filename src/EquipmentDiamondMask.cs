/*
 * Renders an equipment icon through a diamond-overlay shader into a square, display-only
 * Texture2D. The material is created lazily and cached in a static field. If the shader fails to
 * load, the call throws and the field stays null, so the next call tries again. Rendering goes
 * through a temporary render texture, and the finally block always restores the active target and
 * the sRGB write flag.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    public static class EquipmentDiamondMask
    {
        static Material material;

        public static Texture2D Create(Texture source, LegendaryMaskArt entry, EquipmentIconArt config)
        {
            if (material == null)
            {
                var shader = Resources.Load<Shader>("EquipmentDiamondOverlay");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Equipment diamond overlay shader unavailable.");
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            // Shape factors correct for a non-square source. Example: 200x100 gives (1, 2).
            float side = Mathf.Max(source.width, source.height);
            material.SetVector("_SourceShape", new Vector4(side / source.width, side / source.height, entry.sourceRadius, 0));
            // Diamond scale is 1 - 2 × inset. Example: inset 0.1 gives 0.8.
            material.SetVector("_DiamondShape", new Vector4(1f - 2f * config.overlayInset, config.overlayEdgeSoftness, 0, 0));
            int size = config.overlayTextureSize;
            var target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active; bool oldWrite = GL.sRGBWrite; Texture2D result = null;
            try
            {
                // sRGB conversion on write is enabled only in a linear color-space project.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, target, material);
                RenderTexture.active = target;
                // HideAndDontSave keeps the texture out of automatic unloading, so whoever
                // receives it owns its destruction.
                result = new Texture2D(size, size, TextureFormat.RGBA32, false, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = entry.id + "-diamond-display" };
                result.ReadPixels(new Rect(0, 0, size, size), 0, 0, false);
                // Passing true drops the CPU-side copy, so the texture can no longer be read back.
                result.Apply(false, true);
                return result;
            }
            catch
            {
                // A texture created before a failure is destroyed before the exception is
                // rethrown.
                if (result != null) UnityEngine.Object.Destroy(result);
                throw;
            }
            finally { GL.sRGBWrite = oldWrite; RenderTexture.active = previous; RenderTexture.ReleaseTemporary(target); }
        }
    }
}
