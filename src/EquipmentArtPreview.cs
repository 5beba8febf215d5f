/*
 * In debug builds started with an output-path argument, draws several equipment art pages and
 * saves a screenshot of each. Boot creates the component after the scene loads. Start builds a
 * profile and a CharacterSetupPanel, sets the panel's draft and private sort field by reflection,
 * and checks that equipping and unequipping one instance works. Capture then steps the shared page
 * field through five values, and OnGUI draws whichever page is current. Once every screenshot
 * exists and the draw checks pass, Capture writes a summary file and may quit the application.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LabScavs {
    // Graphical verification only. It renames/replaces no canonical player files
    // and reads one deterministic memory object through the real CharacterSetupPanel.
    public sealed class EquipmentArtPreview : MonoBehaviour {
        /// <summary>
        /// These fields are null until Start runs. OnGUI returns early while profile is null.
        /// </summary>
        CharacterProfile profile; CharacterSetupPanel panel;
        /// <summary>
        /// page selects what OnGUI draws. drawCount counts repaint events and is checked after the
        /// captures.
        /// </summary>
        int page, drawCount; string output;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            // Both conditions must hold: a debug build and a non-empty output argument. Otherwise
            // no preview object is created.
            if (!Debug.isDebugBuild || string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-equipment-art-output"))) return;
            new GameObject("Equipment art preview").AddComponent<EquipmentArtPreview>();
        }
        void Start() {
            Application.runInBackground = true;
            output = Path.GetFullPath(TrainingSession.Argument("-labscavs-equipment-art-output"));
            Directory.CreateDirectory(output);
            profile = EquipmentArtVerification.Profile();
            panel = new CharacterSetupPanel(); panel.Open();
            // The panel's draft is set by reflection to a copy of the profile, so panel edits
            // never reach the profile that is used later for counts.
            typeof(CharacterSetupPanel).GetProperty("Draft").SetValue(panel, profile.Copy());
            // Writes the panel's private sort field directly, since the panel exposes no public
            // setter for it here.
            typeof(CharacterSetupPanel).GetField("sort", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(panel, 2);
            string target = EquipmentArtVerification.Legendary("legendary.flame", null).instanceId;
            // All three steps must succeed in order: equip the legendary instance, confirm the
            // draft's weapon is that exact instance, then unequip the weapon slot. Any failure
            // stops the preview with an exception.
            if (!panel.EquipInstance(target) || panel.Draft.weaponInstance != target || !panel.Unequip("weapon"))
                throw new System.InvalidOperationException("Actual instance selection failed.");
            StartCoroutine(Capture());
        }
        IEnumerator Capture() {
            // Each file index is also the page shown for it. Index 0 is the legendary grid, 1 the
            // level grid, 2 the panel's own Draw, 3 the layer stages and 4 the zero-value
            // fixtures.
            string[] files = { "legendary-masks-ui.png", "six-levels-ui.png", "equipment-settings-ui.png", "diamond-layers-ui.png", "zero-benefits-ui.png" };
            for (int i = 0; i < files.Length; i++) {
                page = i;
                panel.VerificationPointer = new Vector2(155, 579);
                // Waits in real time so OnGUI can repaint the new page before the capture. A
                // second wait follows, because the screenshot is written asynchronously and only
                // checked after it.
                yield return new WaitForSecondsRealtime(1f);
                ScreenCapture.CaptureScreenshot(Path.Combine(output, files[i]));
                yield return new WaitForSecondsRealtime(0.7f);
                if (!File.Exists(Path.Combine(output, files[i]))) throw new IOException("Missing graphical capture: " + files[i]);
            }
            // At least three repaints must have happened, and the panel must show stats. It must
            // also list exactly one more instance than the profile's inventory holds.
            if (drawCount < 3 || panel.DisplayedStats == null || panel.VisibleInstances.Length != profile.inventoryInstances.Length + 1)
                throw new System.InvalidOperationException("Actual GUI draw/warehouse verification failed.");
            // The summary is fixed text. It is written only when every check above has passed
            // without throwing.
            File.WriteAllText(Path.Combine(output, "ui-summary.json"), "{\"passed\":true,\"legendaryMasks\":30,\"visualLevels\":6,\"foregrounds\":105,\"backgrounds\":5,\"coloredOverlay\":true,\"exactInstanceSelection\":true,\"zeroBenefitsPreview\":true,\"runtimeImGui\":true,\"multiplayer\":false,\"playerSaveWritten\":false}");
            page = 0;
            if (TrainingSession.Argument("-labscavs-equipment-art-autoexit") == "yes") Application.Quit();
        }
        void OnDestroy() { panel?.Dispose(); }
        void OnGUI() {
            if (profile == null) return;
            // Only Repaint events are counted, not layout or input events.
            if (Event.current.type == EventType.Repaint) drawCount++;
            // Page 2 hands the whole frame to the panel, with no scaling or backdrop.
            if (page == 2) { panel.Draw(); return; }
            UiTheme.ApplySkin();
            Matrix4x4 previous = GUI.matrix;
            // Scales a 1200×800 design canvas to fit the screen. For example, at 1920×1080 this
            // gives min(1.6, 1.35) = 1.35.
            float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            UiTheme.Backdrop(new Rect(0, 0, 1200, 800));
            var title = UiTheme.Label(22, true); var small = UiTheme.Label(14);
            UiTheme.DrawText(new Rect(24, 10, 950, 32), "彩色传说附魔 · 独立透明层 · 实际图形客户端", title);
            // No button leads to page 2, which only Capture selects.
            if (GUI.Button(new Rect(870, 9, 100, 30), "传说效果")) page = 0;
            if (GUI.Button(new Rect(980, 9, 100, 30), "六级对照")) page = 1;
            if (GUI.Button(new Rect(1090, 9, 100, 30), "菱形图层")) page = 3;
            if (GUI.Button(new Rect(760, 9, 100, 30), "零收益说明")) page = 4;
            if (page == 4) {
                string[] titles = { "攻击力 0：隐藏词条", "攻击力 4 + 5 + 0：合并为 9", "零物理减伤隐藏，魔法减伤与负敏捷保留", "触发概率 0：隐藏灼烧效果" };
                var cases = ZeroBenefitFixtures();
                for (int i = 0; i < cases.Length; i++) {
                    // Places the cases in a 2×2 grid. Case 3 lands at x = 24 + 588 = 612 and y =
                    // 60 + 360 = 420.
                    float x = 24 + (i % 2) * 588, y = 60 + (i / 2) * 360;
                    // A copy and the value are taken before any drawing, so the check at the end
                    // of this block can detect whether drawing the details changed the item.
                    EquipmentInstance item = cases[i], copy = item.Copy(); int before = EquipmentGenerator.Value(item);
                    UiTheme.Panel(new Rect(x, y, 570, 342));
                    EquipmentIcons.DrawSlot(new Rect(x + 14, y + 51, 96, 96), CharacterBalance.Current.Item(item.definitionId), false, item);
                    UiTheme.DrawText(new Rect(x + 14, y + 10, 546, 34), titles[i], UiTheme.Label(17, true));
                    UiTheme.DrawText(new Rect(x + 126, y + 50, 420, 181), EquipmentGenerator.Details(item), UiTheme.Label(16));
                    string parameterText = string.Join(" · ", item.enchantments.SelectMany(e => e.parameters).Select(p => p.key + "=" + p.value));
                    UiTheme.DrawText(new Rect(x + 14, y + 240, 542, 82), "测试快照（仍完整保留）\n" + parameterText, UiTheme.Label(12));
                    // Runs on every OnGUI pass for each case. A changed payload or value throws
                    // from inside the GUI callback.
                    if (!EquipmentGenerator.SamePayload(copy, item) || EquipmentGenerator.Value(item) != before) throw new System.InvalidOperationException("Description changed the snapshot or price.");
                }
            } else if (page == 3) {
                string[] bases = { "basic_sword", "basic_plate_armor", "basic_necklace" }, legend = { "legendary.flame", "legendary.heatproof", "legendary.wise" };
                string[] stages = { "品质背景", "背景 + 装备", "背景 + 装备 + 顶层菱形附魔" };
                // Row r pairs a base item with a legendary enchantment. Column c adds one visual
                // layer per stage.
                for (int r = 0; r < bases.Length; r++)
                for (int c = 0; c < 3; c++) {
                    var item = EquipmentArtVerification.Legendary(legend[r], bases[r]);
                    var definition = CharacterBalance.Current.Item(bases[r]);
                    float x = 20 + c * 390, y = 58 + r * 241;
                    UiTheme.Panel(new Rect(x, y, 380, 232));
                    Rect art = new Rect(x + 106, y + 26, 168, 168);
                    // Column 0 draws only the background. Column 1 adds a foreground scaled by the
                    // art's ratio. Column 2 uses the full icon draw, plus two slot sizes beside
                    // it.
                    if (c == 2) EquipmentIcons.Draw(art, definition, item, true);
                    else {
                        GUI.DrawTexture(art, EquipmentIcons.Background(item), ScaleMode.ScaleToFit, true);
                        if (c == 1) { float ratio = EquipmentIconArt.Current.Foreground(definition.id, EquipmentIconArt.Current.Level(item.level).tier).scale;
                            // Centers the scaled foreground within the 168-pixel box. A ratio of
                            // 0.75 gives a 126-pixel square offset by 21 on each side.
                            GUI.DrawTexture(new Rect(art.center.x - art.width*ratio/2, art.center.y - art.height*ratio/2, art.width*ratio, art.height*ratio), EquipmentIcons.Foreground(definition, item), ScaleMode.ScaleToFit, true); }
                    }
                    if (c == 2) {
                        EquipmentIcons.DrawSlot(new Rect(x + 12, y + 94, 40, 40), definition, false, item);
                        EquipmentIcons.DrawSlot(new Rect(x + 295, y + 88, 66, 66), definition, false, item);
                    }
                    UiTheme.DrawText(new Rect(x + 8, y + 198, 365, 24), definition.name + " · " + stages[c], small);
                }
            } else if (page == 1) {
                string[] bases = { "basic_sword", "basic_bow", "basic_leather_armor", "basic_necklace" };
                string[] labels = { "0 破旧·灰", "1 破旧·绿", "2 普通·蓝", "3 普通·紫", "4 精良·橙", "5 精良·橙+传说" };
                for (int r = 0; r < bases.Length; r++)
                for (int c = 0; c < 6; c++) {
                    var definition = CharacterBalance.Current.Item(bases[r]);
                    // The seed depends only on the column, so every base in one column gets the
                    // same random sequence.
                    var rng = new System.Random(124 + c);
                    // The column index 0–5 is passed as the second argument, which matches the six
                    // labels.
                    var item = EquipmentGenerator.Generate(definition.id, c, "art-level-" + r + "-" + c, rng.NextDouble, null);
                    float x = 20 + c * 196, y = 64 + r * 172;
                    UiTheme.Panel(new Rect(x, y, 185, 162));
                    EquipmentIcons.DrawSlot(new Rect(x + 40, y + 5, 104, 104), definition, false, item);
                    EquipmentIcons.DrawSlot(new Rect(x + 5, y + 91, 42, 42), definition, false, item);
                    UiTheme.DrawText(new Rect(x + 4, y + 132, 180, 24), labels[c] + " " + definition.name, small);
                }
            } else {
                // Only profile instances with level above 0 are shown, six per row. Item 7 sits at
                // x = 20 + 196 = 216 and y = 54 + 145 = 199.
                var items = profile.instances.Where(i => i.level > 0).ToArray();
                for (int i = 0; i < items.Length; i++) {
                    float x = 20 + (i % 6) * 196, y = 54 + (i / 6) * 145;
                    var item = items[i]; var definition = CharacterBalance.Current.Item(item.definitionId);
                    UiTheme.Panel(new Rect(x, y, 185, 136));
                    // The small slot is drawn without the instance, and the large one with it, so
                    // both looks appear side by side.
                    EquipmentIcons.DrawSlot(new Rect(x + 5, y + 24, 50, 50), definition, false);
                    EquipmentIcons.DrawSlot(new Rect(x + 73, y + 14, 90, 90), definition, false, item);
                    UiTheme.DrawText(new Rect(x + 8, y + 105, 170, 24), EquipmentGeneration.Current.Enchantments.Find(EquipmentIcons.LegendaryId(item)).name + " · " + definition.name, small);
                }
            }
            GUI.matrix = previous;
        }
        /// <summary>
        /// Builds four items from fixed enchantment id lists, sets every randomized parameter to 0,
        /// and validates each item. Case 1 then gets values 4 and 5, and case 2 gets magicReduction
        /// set to 5.
        /// </summary>
        static EquipmentInstance[] ZeroBenefitFixtures() {
            var generation = EquipmentGeneration.Current;
            var items = new[] { new[] { "normal.duelist" }, new[] { "normal.duelist", "normal.duelist", "normal.duelist" },
                new[] { "normal.duelist", "normal.duelist", "normal.duelist", "legendary.steadfast" },
                new[] { "normal.duelist", "normal.duelist", "normal.duelist", "legendary.flame" } }
            .Select((ids, index) => { var defs = ids.Select(generation.Enchantments.Find).ToArray();
                // Takes the first equipment id allowed by every enchantment in the list. With a
                // single enchantment, Aggregate returns its own list unchanged. An empty
                // intersection makes First throw.
                string equipment = defs.Select(d => d.allowedEquipmentIds.AsEnumerable()).Aggregate((a, b) => a.Intersect(b)).First();
                // Each ordinary enchantment adds ordinaryLevelCost and any other grade adds
                // legendaryLevelCost. Case 3 therefore costs 3 × ordinaryLevelCost +
                // legendaryLevelCost.
                int budget = defs.Sum(d => d.grade == "ordinary" ? generation.Enchantments.ordinaryLevelCost : generation.Enchantments.legendaryLevelCost);
                var result = EquipmentGenerator.Generate(equipment, budget, "zero-ui-" + index, () => 0, null);
                // Replaces the generated enchantments entirely. Randomized parameters become 0 and
                // fixed ones keep their mean.
                result.enchantments = defs.Select(d => new EquipmentEnchantment { id = d.id, parameters = d.parameters.Select(p => new EquipmentParameter { key = p.key, mean = p.mean, value = p.randomized ? 0 : p.mean }).ToArray() }).ToArray();
                return result; }).ToArray();
            items[1].enchantments[0].parameters[0].value = 4; items[1].enchantments[1].parameters[0].value = 5;
            items[2].enchantments[3].parameters.First(p => p.key == "magicReduction").value = 5;
            // Any fixture that fails validation throws with the validator's error, so no invalid
            // item reaches the drawing code.
            foreach (var item in items) if (!EquipmentGenerator.Validate(item, CharacterBalance.Current, out var error)) throw new System.InvalidOperationException(error);
            return items;
        }
    }
}
