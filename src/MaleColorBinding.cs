/*
 * Tints hand-painted materials from a list of hex colors, and separately runs an opt-in check of
 * how the login menu renders. MaleColorBinding walks the shared materials under its object and
 * keeps those using one shader. It reads each material's region index to pick an entry from the
 * color list, and entry 0 also drives a hair tint. MenuUiProbe creates itself after scene load,
 * but only in debug, non-batch runs given a probe argument. It then fills private RoomScreen
 * fields by reflection, writes a screenshot and a JSON report into the argument's directory, and
 * quits.
 */
using System;
using UnityEngine;

namespace LabScavs {
    public sealed class MaleColorBinding : MonoBehaviour {
        public void ApplyColors(string[] colors) {
            // Shared materials are edited, so each change reaches every renderer using the same
            // material asset.
            foreach (var renderer in GetComponentsInChildren<Renderer>()) foreach (var material in renderer.sharedMaterials) {
                if (material == null || material.shader.name != "LabScavs/MaleHandPainted") continue;
                // _Region is stored as a float, and rounding turns 2.0 into index 2 of colors.
                var region = Mathf.RoundToInt(material.GetFloat("_Region"));
                Color tint;
                // A region is tinted only if its index lies inside colors and the entry parses as
                // a hex color after a '#' prefix; region 5 with three colors leaves _UseColor at
                // 0.
                var assigned = region >= 0 && colors != null && region < colors.Length && !string.IsNullOrEmpty(colors[region]) &&
                               ColorUtility.TryParseHtmlString("#" + colors[region], out tint);
                material.SetFloat("_UseColor", assigned ? 1f : 0f);
                if (assigned && ColorUtility.TryParseHtmlString("#" + colors[region], out tint)) material.SetColor("_TintColor", tint.linear);
                // The hair tint always comes from colors[0], whatever region the material has.
                var hair = colors != null && colors.Length > 0 && !string.IsNullOrEmpty(colors[0]) &&
                           ColorUtility.TryParseHtmlString("#" + colors[0], out tint);
                material.SetFloat("_UseHair", hair ? 1f : 0f);
                if (hair && ColorUtility.TryParseHtmlString("#" + colors[0], out tint)) material.SetColor("_HairTintColor", tint.linear);
            }
        }
    }

    /// <summary>Opt-in probe of the login menu rendering; inert outside debug builds.</summary>
    public sealed class MenuUiProbe : MonoBehaviour {
        [Serializable] private sealed class Report {
            public int width, height; public float scale; public bool asciiGlyph, chineseGlyph, fixtureAssigned;
            public string font, graphics;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create() {
            // The probe argument also serves as the output directory that Start reads again.
            if (Debug.isDebugBuild && !Application.isBatchMode && !string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-menu-probe")))
                new GameObject("Menu rendering verification").AddComponent<MenuUiProbe>();
        }

        private System.Collections.IEnumerator Start() {
            var output = TrainingSession.Argument("-labscavs-menu-probe");
            System.IO.Directory.CreateDirectory(output);
            // The half-second wait comes before RoomScreen is looked up.
            yield return new WaitForSeconds(0.5f);
            var screen = FindFirstObjectByType<RoomScreen>();
            Poke(screen, "address", "https://example.invalid");
            Poke(screen, "invite", "MAC-UI-TEST");
            Poke(screen, "code", "MAC123");
            // Lets a frame pass after the fields change, before the capture and glyph checks.
            yield return new WaitForEndOfFrame();
            var font = CharacterUi.Font;
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(output, "menu.png"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(output, "result.json"), JsonUtility.ToJson(new Report {
                width = Screen.width,
                height = Screen.height,
                scale = RoomScreen.MenuScale(Screen.width, Screen.height),
                asciiGlyph = font.HasCharacter('h'),
                chineseGlyph = font.HasCharacter('迷'),
                fixtureAssigned = true,
                font = font.name,
                graphics = SystemInfo.graphicsDeviceType.ToString(),
            }, true));
            // The short delay before quitting leaves time for the screenshot to be written.
            yield return new WaitForSeconds(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Finds a non-public instance field by exact name.
        /// </summary>
        private static void Poke(RoomScreen screen, string field, string value) => typeof(RoomScreen)
            .GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(screen, value);
    }
}
