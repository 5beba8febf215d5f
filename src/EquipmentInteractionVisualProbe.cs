/*
 * Runs a graphical acceptance check of equipment icons, hover details and drag previews, and only
 * starts when an environment variable and command-line arguments ask for it. Prepare builds a
 * synthetic character whose gear is level-zero items, and puts it on an inactive account client
 * and a shop panel that is reached through reflection. Start walks the selected steps in order:
 * PrepareStep sets panel or drag state, OnGUI draws it and records one Observation per repaint,
 * and then Start takes a screenshot and rewrites the JSON report. The fixture client is installed
 * as AccountClient.Instance only for the duration of each WithFixture call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class EquipmentInteractionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles for members of the account client and shop panel; Private is a const,
        /// so these initializers can use it even though it is declared below them.
        /// </summary>
        static readonly PropertyInfo Singleton = typeof(AccountClient).GetProperty("Instance");
        static readonly PropertyInfo ClientSnapshot = typeof(AccountClient).GetProperty("Snapshot");
        static readonly PropertyInfo Busy = typeof(AccountClient).GetProperty("Busy");
        static readonly PropertyInfo Offline = typeof(AccountClient).GetProperty("UseOffline");
        static readonly PropertyInfo ShopSnapshot = typeof(AccountShopPanel).GetProperty("Snapshot");
        static readonly FieldInfo Inventory = typeof(AccountShopPanel).GetField("inventory", Private);
        static readonly FieldInfo Scroll = typeof(AccountShopPanel).GetField("scroll", Private);
        static readonly FieldInfo Details = typeof(AccountShopPanel).GetField("details", Private);
        static readonly MethodInfo DrawContent = typeof(AccountShopPanel).GetMethod("DrawContent", BindingFlags.Instance | BindingFlags.NonPublic);
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        string output;
        /// <summary>
        /// Empty means no failure so far; Write marks the report as failed whenever this is
        /// non-empty.
        /// </summary>
        string error = "";
        /// <summary>
        /// JSON of the profile taken right after Prepare builds it; every repaint compares against
        /// it to prove drawing changed nothing.
        /// </summary>
        string initialProfile;
        AccountClient fixtureClient;
        AccountShopPanel panel;
        CharacterProfile profile;
        EquipmentInstance[] gear;
        DungeonPack pack;
        Step current;
        /// <summary>
        /// Observation from the most recent Repaint event; Start resets it to null before each step
        /// and takes it as that step's result.
        /// </summary>
        Observation latest;
        string caseFilter = "";
        bool complete;
        /// <summary>
        /// Counts only Repaint passes of OnGUI; Start waits on it to know that the new step state
        /// has been drawn.
        /// </summary>
        int repaintFrames;
        /// <summary>
        /// Number of steps that passed the case filter; the report passes only if exactly this many
        /// observations were recorded.
        /// </summary>
        int expectedSteps;
        readonly EquipmentDragVisual drag = new EquipmentDragVisual();
        readonly List<Observation> observations = new List<Observation>();

        /// <summary>
        /// Runs after the first scene loads and quietly does nothing unless the environment
        /// variable equals "1" and an output path is given; an explicit profile argument is then
        /// required, or it throws.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var path = TrainingSession.Argument("-labscavs-equipment-visual-check");
            if (Environment.GetEnvironmentVariable("LABSCAVS_EQUIPMENT_VISUAL_ACCEPTANCE") != "1" || string.IsNullOrEmpty(path)) return;
            if (string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-character-profile")))
                throw new InvalidOperationException("Visual acceptance requires an explicit isolated character profile.");
            var probe = new GameObject("Equipment graphical fixture").AddComponent<EquipmentInteractionVisualProbe>();
            // The output path is made absolute and created now so that screenshots and the report
            // can later be written into it.
            probe.output = Path.GetFullPath(path);
            Directory.CreateDirectory(probe.output);
        }

        IEnumerator Start()
        {
            // Without a graphical player, it writes a completed report with an error, which can
            // never pass because passing needs an empty error.
            if (Application.isBatchMode)
            {
                error = "This observation probe requires a graphical player; no batch GUI acceptance claimed."; complete = true; Write(); yield break;
            }
            try { Prepare(); }
            catch (Exception exception) { error = exception.GetType().Name + ": " + exception.Message; complete = true; Write(); yield break; }
            // An empty filter runs every step; a name that matches no step leaves zero selected
            // and ends with an error.
            caseFilter = TrainingSession.Argument("-labscavs-equipment-visual-case") ?? "";
            var selected = Steps().Where(step => caseFilter == "" || step.name == caseFilter).ToArray();
            expectedSteps = selected.Length;
            if (expectedSteps == 0) { error = "Unknown equipment visual case: " + caseFilter; complete = true; Write(); yield break; }
            yield return new WaitForSecondsRealtime(2f);
            foreach (var step in selected)
            {
                current = step; latest = null; PrepareStep();
                // Waits for three more recorded repaints or 8 real seconds, whichever comes first;
                // only Repaint events in OnGUI advance the counter.
                var before = repaintFrames; var until = Time.realtimeSinceStartup + 8f;
                while (repaintFrames < before + 3 && Time.realtimeSinceStartup < until) yield return null;
                // Waiting for the end of the frame lets the capture follow a fully rendered frame.
                yield return new WaitForEndOfFrame();
                // latest is still null only if no Repaint event ran since PrepareStep, so the
                // remaining steps are abandoned.
                if (latest == null) { error = "No native GUI repaint for " + step.name; break; }
                var result = latest; result.screenshot = Path.Combine(output, step.name + ".png");
                // The screenshot file appears later, so the loop below polls for it for up to 5
                // seconds before failing the step.
                ScreenCapture.CaptureScreenshot(result.screenshot);
                until = Time.realtimeSinceStartup + 5f;
                while (!File.Exists(result.screenshot) && Time.realtimeSinceStartup < until) yield return null;
                if (!File.Exists(result.screenshot)) { result.passed = false; result.error = "Native screenshot missing"; }
                // The report is rewritten after each step, so a partial report exists even if the
                // run stops early.
                observations.Add(result); Write();
            }
            current = null; complete = true; Write();
            if (TrainingSession.Argument("-labscavs-equipment-visual-quit") == "1") Application.Quit();
        }
        void Prepare()
        {
            // Because the object is inactive, the added client's Unity callbacks such as Awake and
            // Update do not run.
            var account = new GameObject("Inactive synthetic account"); account.SetActive(false); account.transform.SetParent(transform);
            fixtureClient = account.AddComponent<AccountClient>();
            Busy.SetValue(fixtureClient, true); Offline.SetValue(fixtureClient, true);
            profile = CharacterInstances.Upgrade(CharacterRules.NewProfile(CharacterBalance.Current), CharacterBalance.Current);
            // At most fifteen level-zero definitions become gear; the steps use indices up to 9,
            // so ten or more are needed.
            var definitions = CharacterBalance.Current.items.Where(i => i.level == 0).Take(15).ToArray();
            gear = definitions.Select(EquipmentGenerator.NewInstance).ToArray();
            profile.instances = gear;
            profile.inventoryInstances = gear.Select(i => i.instanceId).ToArray();
            profile.gold = 10000;
            // No slot is equipped, so all gear sits in the inventory list in the same order as the
            // shop offers.
            profile.weaponInstance = profile.armorInstance = profile.accessoryInstance = "";
            CharacterInstances.Project(profile);
            ClientSnapshot.SetValue(fixtureClient, new AccountSnapshot { id = "local-visual-fixture", username = "fixture", character = profile });
            // Taken after Project, so the comparison in OnGUI sees exactly the state the panel
            // starts from.
            initialProfile = JsonUtility.ToJson(profile);
            // Drag items keep the gear order through index n, so pack.items[i] holds gear[i], and
            // each has an empty slot.
            pack = new DungeonPack { items = gear.Select((item, n) => new DungeonHeldItem { id = item.instanceId, definition = item.definitionId, index = n, slot = "", equipment = item }).ToArray() };
            panel = new AccountShopPanel();
            // Open runs under the fixture so the panel reads the synthetic account rather than any
            // live one.
            WithFixture(() => panel.Open());
            SetStock();
        }
        void SetStock()
        {
            // Offers mirror gear one to one, with ids "fixture-offer-0", "fixture-offer-1" and so
            // on, and each is priced by EquipmentGenerator.Value.
            ShopSnapshot.SetValue(panel, new AccountShopSnapshot { level = 1, maximumLevel = 5, offers = gear.Select((item, n) => new AccountShopOffer { offerId = "fixture-offer-" + n, item = item, value = EquipmentGenerator.Value(item) }).ToArray() });
        }
        void WithFixture(Action action)
        {
            // The previous instance is restored in finally, so an exception inside action never
            // leaves the fixture installed.
            var previous = AccountClient.Instance;
            try { Singleton.SetValue(null, fixtureClient); action(); }
            finally { Singleton.SetValue(null, previous); }
        }
        /// <summary>
        /// Fields a step leaves out keep their defaults: point "icon", index 0, scroll 0 and no
        /// operation. Drag points are fractions of the logical screen.
        /// </summary>
        IEnumerable<Step> Steps()
        {
            yield return new Step { name = "shop-icon-first", kind = "account" };
            yield return new Step { name = "shop-icon-second", kind = "account", index = 1 };
            yield return new Step { name = "shop-name", kind = "account", point = "name" };
            yield return new Step { name = "shop-transparent-corner", kind = "account", point = "corner" };
            yield return new Step { name = "shop-blank", kind = "account", point = "blank" };
            yield return new Step { name = "shop-scrolled-visible", kind = "account", index = 3, scroll = 198f };
            yield return new Step { name = "shop-clipped-outside", kind = "account", scroll = 198f };
            yield return new Step { name = "sell-icon", kind = "account", inventory = true, index = 1 };
            yield return new Step { name = "sell-name", kind = "account", inventory = true, point = "name" };
            yield return new Step { name = "sell-scrolled-visible", kind = "account", inventory = true, index = 9, scroll = 594f };
            yield return new Step { name = "sell-clipped-outside", kind = "account", inventory = true, scroll = 198f };
            yield return new Step { name = "shop-closed", kind = "account", operation = "close", point = "blank" };
            yield return new Step { name = "shop-reopened-blank", kind = "account", operation = "reopen", point = "blank" };
            yield return new Step { name = "drag-full-instance", kind = "drag", operation = "begin", dragPoint = new Vector2(.4f, .4f) };
            yield return new Step { name = "drag-follow", kind = "drag", dragPoint = new Vector2(.6f, .55f) };
            yield return new Step { name = "drag-top-left", kind = "drag", dragPoint = new Vector2(0, 0) };
            yield return new Step { name = "drag-top-right", kind = "drag", dragPoint = new Vector2(1, 0) };
            yield return new Step { name = "drag-bottom-left", kind = "drag", dragPoint = new Vector2(0, 1) };
            yield return new Step { name = "drag-bottom-right", kind = "drag", dragPoint = new Vector2(1, 1) };
            yield return new Step { name = "drag-switch-instance", kind = "drag", operation = "switch", index = 1, dragPoint = new Vector2(.6f, .4f) };
            yield return new Step { name = "drag-clear", kind = "drag", operation = "clear", dragPoint = new Vector2(.6f, .4f) };
            yield return new Step { name = "drag-source-removed", kind = "drag", operation = "removed", dragPoint = new Vector2(.6f, .4f) };
            yield return new Step { name = "drag-cannot-interact", kind = "drag", operation = "inactive", dragPoint = new Vector2(.6f, .4f) };
        }
        void PrepareStep()
        {
            if (current.kind == "account")
            {
                WithFixture(() =>
                {
                    // Busy is cleared only around Close and set back to true in finally, even if
                    // Close throws.
                    if (current.operation == "close") { Busy.SetValue(fixtureClient, false); try { panel.Close(); } finally { Busy.SetValue(fixtureClient, true); } }
                    // After reopening, the synthetic stock is applied again.
                    if (current.operation == "reopen") { panel.Open(); SetStock(); }
                    Inventory.SetValue(panel, current.inventory);
                    Scroll.SetValue(panel, new Vector2(0, current.scroll));
                });
            }
            else if (current.operation == "begin" || current.operation == "switch") drag.Begin(pack.items[current.index]);
            else if (current.operation == "clear") drag.Clear();
            else if (current.operation == "removed") { drag.Begin(pack.items[0]); drag.Refresh(new DungeonPack(), true); }
            else if (current.operation == "inactive") { drag.Begin(pack.items[0]); drag.Refresh(pack, false); }
        }
        void OnGUI()
        {
            // Nothing is drawn until a step is current and Prepare has made the panel and the
            // client.
            if (current == null || panel == null || fixtureClient == null) return;
            // A very low depth draws this OnGUI above the others; the matrix, color, enabled flag
            // and event pointer saved here are restored in finally.
            GUI.depth = -1000;
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldEnabled = GUI.enabled;
            var oldPointer = Event.current.mousePosition;
            // Drawing works in logical units; for example, with a factor of 1.5 on a 1920x1080
            // screen, width and height become 1280 and 720.
            var factor = RoomScreen.MenuScale(Screen.width, Screen.height);
            var width = Screen.width / factor; var height = Screen.height / factor;
            try
            {
                GUI.matrix = Matrix4x4.Scale(Vector3.one * factor); GUI.color = Color.white;
                UiTheme.ApplySkin();
                var result = new Observation { name = current.name, kind = current.kind, nativeFocused = Application.isFocused };
                if (current.kind == "account") DrawAccount(width, height, result);
                else DrawDrag(width, height, result);
                // Any step fails if drawing changed the profile's JSON.
                result.sourceUnchanged = JsonUtility.ToJson(profile) == initialProfile;
                result.passed &= result.sourceUnchanged;
                UiTheme.DrawText(new Rect(8, 8, width - 16, 28), current.name + " · 合成快照/程序指针 · 无交易、无实体键鼠", UiTheme.Label(14, true, UiTheme.Gold));
                // Layout and input events also run OnGUI, but only Repaint passes are recorded and
                // counted.
                if (Event.current.type == EventType.Repaint) { latest = result; repaintFrames++; }
            }
            catch (Exception exception)
            {
                error = exception.GetType().Name + ": " + exception.Message;
                // The error observation has passed left false, so the step fails and Start still
                // sees a repaint.
                if (Event.current.type == EventType.Repaint) { latest = new Observation { name = current.name, error = error }; repaintFrames++; }
            }
            finally { GUI.matrix = oldMatrix; SetEventPointer(oldPointer); GUI.color = oldColor; GUI.enabled = oldEnabled; }
        }
        void DrawDrag(float width, float height, Observation result)
        {
            UiTheme.Backdrop(new Rect(0, 0, width, height)); UiTheme.DrawText(new Rect(40, 52, width - 80, 40), "装备拖动绘制观察 · 合成背包，不发送库存命令", UiTheme.Label(22, true, UiTheme.Gold));
            for (var n = 0; n < 3; n++) EquipmentIcons.DrawSlot(new Rect(70 + n * 100, 130, 64, 64), CharacterBalance.Current.Item(gear[n].definitionId), false, gear[n]);
            // The fraction is clamped and scaled to the last logical pixel; for example, (1, 1) on
            // 1280x720 gives (1279, 719).
            var pointer = new Vector2(Mathf.Clamp01(current.dragPoint.x) * (width - 1), Mathf.Clamp01(current.dragPoint.y) * (height - 1));
            result.pointer = pointer;
            // A drag is expected for begin, switch and the plain move steps, and none after clear,
            // removed or inactive.
            var shouldDrag = current.operation != "clear" && current.operation != "removed" && current.operation != "inactive";
            result.activeDrag = drag.Active; result.fixtureRulePassed = drag.Active == shouldDrag;
            result.passed = result.fixtureRulePassed;
            if (drag.Active)
            {
                var item = drag.Instance; result.expectedItem = item.instanceId;
                result.preview = EquipmentUiPointer.DragIcon(new Rect(0, 0, width, height), pointer);
                EquipmentIcons.DrawSlot(result.preview, CharacterBalance.Current.Item(item.definitionId), false, item);
                // Passing needs the dragged item to be the step's gear, the preview to lie wholly
                // inside the viewport without covering the pointer, and no details shown while
                // dragging.
                result.passed &= item == gear[current.index] && result.preview.xMin >= 0 && result.preview.yMin >= 0 && result.preview.xMax <= width && result.preview.yMax <= height && !result.preview.Contains(pointer) && !EquipmentUiPointer.ShowDetails(result.preview, result.preview.center, true, true, true);
            }
            else result.passed &= drag.Instance == null && drag.ItemId == "";
            Pointer(pointer);
        }
        /// <summary>
        /// Draws the shop panel's content twice at the step's point: first with the real pointer
        /// shifted there through a parent clip (the native hover), then with the event pointer set
        /// there (the fixture rule). Only an icon inside the visible list may show details, and
        /// they must be that item's details.
        /// </summary>
        void DrawAccount(float width, float height, Observation result)
        {
            UiTheme.Backdrop(new Rect(0, 0, width, height));
            var list = AccountShopPanel.ListRect(width, height);
            // Both lists hold the fixture gear in the same order: the offers and the warehouse.
            var item = gear[current.index];
            // List content moves up by the scroll; for example, a scroll of 198 draws each row 198
            // logical units higher.
            var offset = list.position - new Vector2(0, current.scroll);
            var icon = AccountShopPanel.IconRect(current.index); icon.position += offset;
            var name = AccountShopPanel.NameRect(current.index, list.width - 20); name.position += offset;
            var point = current.point == "name" ? name.center
                : current.point == "corner" ? new Vector2(icon.x + 3, icon.y + 3)
                : current.point == "blank" ? new Vector2(list.center.x, list.yMax + 8)
                : icon.center;
            // Only the icon point may expect details; the name, corner and blank points, a closed
            // panel, or an icon centre scrolled outside the list all expect none.
            var visible = current.point == "icon" && panel.IsOpen && list.Contains(icon.center);
            result.pointer = point; result.requestedScroll = current.scroll;
            result.expectedItem = visible ? item.instanceId : "";
            result.fixtureDetails = visible ? EquipmentGenerator.Details(item) : "";
            // The first pass keeps the real event pointer and shifts the clip so that the real
            // mouse falls at the point.
            WithProgramPointer(point, () => WithFixture(() => DrawContent.Invoke(panel, new object[] { width, height })));
            result.actualDetails = (string)Details.GetValue(panel);
            result.nativePositiveHoverVerified = visible && result.actualDetails == result.fixtureDetails;
            // The second pass moves the event pointer itself to the point and records what the
            // event reports back.
            SetEventPointer(point); result.eventPointer = Event.current.mousePosition;
            WithFixture(() => DrawContent.Invoke(panel, new object[] { width, height }));
            // Scroll is read after drawing and must stay within .01 of the requested value.
            result.actualScroll = ((Vector2)Scroll.GetValue(panel)).y;
            result.fixtureRulePassed = (string)Details.GetValue(panel) == result.fixtureDetails;
            // Close must have closed the panel and reopen must have opened it again.
            var state = current.operation == "close" ? !panel.IsOpen : panel.IsOpen;
            result.passed = result.fixtureRulePassed && result.actualDetails == result.fixtureDetails &&
                Mathf.Abs(result.actualScroll - current.scroll) < .01f && state;
            Pointer(point);
        }
        /// <summary>
        /// Draws an 11-unit white cross centred on the point, above everything drawn before it.
        /// </summary>
        static void Pointer(Vector2 point)
        {
            UiTheme.Fill(new Rect(point.x - 5, point.y, 11, 1), Color.white);
            UiTheme.Fill(new Rect(point.x, point.y - 5, 1, 11), Color.white);
        }
        /// <summary>
        /// Converts the point to screen space through GUI.matrix and pushes a parent clip
        /// translated by the gap between the real mouse and that position. Inside draw, the real
        /// pointer then appears at the point. The clip is popped in finally.
        /// </summary>
        static void WithProgramPointer(Vector2 point, Action draw)
        {
            var clip = typeof(GUI).Assembly.GetType("UnityEngine.GUIClip", true);
            var push = clip.GetMethod("Internal_PushParentClip", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(Matrix4x4), typeof(Matrix4x4), typeof(Rect) }, null);
            var pop = clip.GetMethod("Internal_PopParentClip", BindingFlags.Static | BindingFlags.NonPublic);
            var absolute = clip.GetMethod("GetAbsoluteMousePosition", BindingFlags.Static | BindingFlags.Public);
            // The lookups use internal Unity members; if any is missing it throws, and OnGUI
            // records the message as the step's error.
            if (push == null || pop == null || absolute == null) throw new InvalidOperationException("Native fixture input clip is unavailable.");
            var mouse = (Vector2)absolute.Invoke(null, null);
            var matrixPoint = GUI.matrix.MultiplyPoint3x4(point);
            var delta = mouse - (Vector2)matrixPoint;
            push.Invoke(null, new object[] { Matrix4x4.identity, Matrix4x4.Translate(new Vector3(delta.x, delta.y)), new Rect(0, 0, Screen.width, Screen.height) });
            try { draw(); } finally { pop.Invoke(null, null); }
        }
        static void SetEventPointer(Vector2 point)
        {
            // Reads back what the event reports for zero, right and up to learn the affine map
            // from assigned to reported positions. It then inverts the 2x2 part with Cramer's
            // rule. For example, if reports are doubled with no offset, the axes are (2,0) and
            // (0,2), the determinant is 4, and (10,20) is assigned as (5,10).
            var e = Event.current; e.mousePosition = Vector2.zero; var origin = e.mousePosition;
            e.mousePosition = Vector2.right; var xAxis = e.mousePosition - origin;
            e.mousePosition = Vector2.up; var yAxis = e.mousePosition - origin;
            var determinant = xAxis.x * yAxis.y - yAxis.x * xAxis.y;
            if (Mathf.Abs(determinant) < .00001f) throw new InvalidOperationException("Noninvertible GUI event pointer mapping.");
            var delta = point - origin;
            e.mousePosition = new Vector2((delta.x * yAxis.y - delta.y * yAxis.x) / determinant, (xAxis.x * delta.y - xAxis.y * delta.x) / determinant);
            // The result is checked by reading it back, and a mismatch of more than .02 throws
            // instead of drawing at a wrong position.
            if (Vector2.Distance(e.mousePosition, point) > .02f) throw new InvalidOperationException("GUI event pointer did not reach the requested logical position.");
        }
        void Write()
        {
            // Without an output directory nothing is written.
            if (string.IsNullOrEmpty(output)) return;
            // Only account observations that expected an item count toward the hover flag, which
            // stays false when there are none.
            var iconChecks = observations.Where(o => o.kind == "account" && !string.IsNullOrEmpty(o.expectedItem)).ToArray();
            var report = new Report { complete = complete, passed = complete && error == "" && expectedSteps > 0 && observations.Count == expectedSteps && observations.All(o => o.passed), expectedSteps = expectedSteps, caseFilter = caseFilter, nativeAccountPositiveHoverComplete = iconChecks.Length > 0 && iconChecks.All(o => o.nativePositiveHoverVerified), width = Screen.width, height = Screen.height, graphics = SystemInfo.graphicsDeviceType + " / " + SystemInfo.graphicsDeviceName, repaintFrames = repaintFrames, error = error, observations = observations.ToArray() };
            // The same file is overwritten on every call, so it always holds the latest complete
            // or partial report.
            File.WriteAllText(Path.Combine(output, "equipment-visual.json"), JsonUtility.ToJson(report, true));
        }
        void OnDestroy()
        {
            // The singleton is cleared only if the fixture is still installed, so any other
            // instance is left alone.
            if (fixtureClient != null && AccountClient.Instance == fixtureClient) Singleton.SetValue(null, null);
            drag.Clear();
        }
        /// <summary>
        /// Serialized by JsonUtility into the report; passed defaults to false until a drawing
        /// method sets it.
        /// </summary>
        [Serializable] sealed class Observation
        {
            public string name; public string kind; public string expectedItem;
            public string actualDetails; public string fixtureDetails; public string screenshot; public string error;
            public bool passed; public bool nativeFocused; public bool nativePositiveHoverVerified; public bool fixtureRulePassed; public bool activeDrag; public bool sourceUnchanged;
            public Vector2 pointer; public Vector2 eventPointer; public Rect preview; public float requestedScroll; public float actualScroll;
        }
        [Serializable] sealed class Report
        {
            public string method = "Actual IMGUI panel/icon drawing with synthetic account/gear snapshots and programmatic Event pointer; no API requests, transactions, rewards, OS input or focus override"; public bool passed; public bool complete; public bool nativeAccountPositiveHoverComplete; public int width; public int height; public int repaintFrames; public int expectedSteps; public string graphics; public string error; public string caseFilter; public Observation[] observations;
        }
        sealed class Step
        {
            public string name; public string kind; public string point = "icon"; public string operation = ""; public int index; public float scroll; public bool inventory; public Vector2 dragPoint;
        }
    }
}
