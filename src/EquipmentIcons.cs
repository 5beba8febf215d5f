/*
 * Loads equipment textures from Resources, caches them, and draws layered IMGUI slot icons. A slot
 * shows a background chosen by level, then a foreground chosen by item id and level tier, which
 * falls back to the definition's icon. An optional legendary overlay goes on top, tinted by its
 * art color, and then a tier frame. Icon and Resource share one cache keyed by path. Masked
 * legendary overlays are built once per enchantment id. DrawSlot builds its diamond backdrop
 * lazily and draws it under Draw's layers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs {
    public static class EquipmentIcons {
        /// <summary>
        /// Failed loads are stored as null here too, so a missing path is asked of Resources only
        /// once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new();
        static readonly Dictionary<string, Texture2D> projectedOverlays = new();

        public static Texture2D Icon(EquipmentDefinition item) {
            if (item == null || string.IsNullOrEmpty(item.icon)) return null;
            if (!cache.TryGetValue(item.icon, out var texture))
                cache[item.icon] = texture = Resources.Load<Texture2D>(item.icon);
            return texture;
        }

        public static string FrameTier(int level) {
            return EquipmentIconArt.Current.Level(level).frame;
        }

        // Legendary identity is represented only by the enchantment definition.
        public static string LegendaryId(EquipmentInstance item) {
            // Level 0 items never get a legendary id. Otherwise the result is the first
            // enchantment whose catalog definition has grade "legendary". It is "" when there is
            // none or the enchantments array is null.
            return item == null || item.level == 0 ? "" :
                item.enchantments?.FirstOrDefault(x =>
                    EquipmentGeneration.Current.Enchantments.Find(x.id)?.grade == "legendary")?.id ?? "";
        }

        public static Texture2D Overlay(EquipmentInstance item) {
            string id = LegendaryId(item);
            if (id == "") return null;
            // Whether an overlay is drawn depends on the level's art entry, not only on having a
            // legendary enchantment.
            if (!EquipmentIconArt.Current.Level(item.level).legendaryOverlay) return null;
            var art = EquipmentIconArt.Current.Find(id);
            // EquipmentDiamondMask.Create runs once per id. If the source is missing nothing is
            // stored, and a later call asks the cache again.
            if (!projectedOverlays.TryGetValue(id, out var overlay)) {
                var source = Resource(art.resource);
                if (source == null) return null;
                projectedOverlays[id] = overlay = EquipmentDiamondMask.Create(
                    source, art, EquipmentIconArt.Current);
            }
            return overlay;
        }

        static Texture2D Resource(string path) {
            if (!cache.TryGetValue(path, out var texture))
                cache[path] = texture = Resources.Load<Texture2D>(path);
            return texture;
        }

        public static Texture2D Foreground(EquipmentDefinition item,
                EquipmentInstance instance = null) {
            if (item == null) return null;
            var artCatalog = EquipmentIconArt.Current;
            // With no instance, level 0 picks the tier.
            var art = artCatalog.Foreground(item.id, artCatalog.Level(instance?.level ?? 0).tier);
            return art == null ? Icon(item) : Resource(art.resource);
        }

        public static Texture2D Background(EquipmentInstance instance = null) {
            var art = EquipmentIconArt.Current;
            return Resource(art.Background(art.Level(instance?.level ?? 0).background).resource);
        }

        static Texture2D diamond;
        public static void DrawSlot(Rect rect, EquipmentDefinition item, bool hover = false,
                EquipmentInstance instance = null) {
            // Built on first use: a 128×128 white texture whose alpha is 64 minus the Manhattan
            // distance from the centre, clamped to 0–1. Pixel (63,63) has distance 1 and is
            // opaque. Pixel (0,63) has distance 64 and is transparent, so the edge fades over
            // about one pixel.
            if (diamond == null) {
                diamond = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                diamond.hideFlags = HideFlags.HideAndDontSave;
                var pixels = new Color[128 * 128];
                for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                    pixels[y * 128 + x] = new Color(1, 1, 1,
                        Mathf.Clamp01(64f - (Mathf.Abs(x - 63.5f) + Mathf.Abs(y - 63.5f))));
                diamond.SetPixels(pixels);
                diamond.Apply();
            }
            var original = GUI.color;
            GUI.color = UiTheme.Ink;
            GUI.DrawTexture(rect, diamond);
            // The 2-pixel inset leaves the Ink-tinted diamond showing as a border around the icon.
            var inner = new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4);
            GUI.color = original;
            Draw(inner, item, instance, false);
            // The frame tier comes from the instance level, then the definition level, then 0.
            SkillUi.DrawFrame(rect, FrameTier(instance?.level ?? item?.level ?? 0), false);
        }

        public static bool Draw(Rect rect, EquipmentDefinition item,
                EquipmentInstance instance = null, bool frame = true) {
            var icon = Foreground(item, instance);
            // Returns false and draws nothing when there is no foreground. This includes a null
            // item, so item.id below is reached only when item is not null.
            if (icon == null) return false;
            var catalog = EquipmentIconArt.Current;
            var level = catalog.Level(instance?.level ?? 0);
            var foreground = catalog.Foreground(item.id, level.tier);
            GUI.DrawTexture(rect, Background(instance), ScaleMode.ScaleToFit);
            // The foreground is scaled about the rect centre. A 64-wide rect at scale 0.5 gives a
            // 32-wide rect at the same centre.
            GUI.DrawTexture(Scaled(rect, foreground != null ? foreground.scale : 1),
                    icon, ScaleMode.ScaleToFit);
            var overlay = Overlay(instance);
            if (overlay != null) {
                var legendary = EquipmentIconArt.Current.Find(LegendaryId(instance));
                var original = GUI.color;
                var color = legendary.Color;
                // The overlay tint is the art color with its alpha times overlayOpacity,
                // multiplied by the current GUI color, which is restored afterwards.
                color.a *= EquipmentIconArt.Current.overlayOpacity;
                GUI.color = original * color;
                GUI.DrawTexture(rect, overlay, ScaleMode.ScaleToFit);
                GUI.color = original;
            }
            if (frame) SkillUi.DrawFrame(rect, FrameTier(instance?.level ?? item.level), false);
            return true;
        }

        static Rect Scaled(Rect rect, float scale) {
            return new Rect(rect.center.x - rect.width * scale / 2f,
                rect.center.y - rect.height * scale / 2f, rect.width * scale, rect.height * scale);
        }
    }
}
