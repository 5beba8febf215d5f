/*
 * Draws a hover tooltip panel with IMGUI beside the pointer, either as one block of help text or
 * as a two-column comparison with a change list below it. Both drawing methods share one lazily
 * built text style, the last text shown and a scroll offset. Each draw records the panel's screen
 * rectangle and frame so that ContainsScreenPoint can hit-test it afterwards. When the lobby probe
 * is enabled outside server mode, a probe object sends a timed series of layout requests, writing
 * each reply as JSON and, outside batch mode, a screenshot. It then draws a crowded row of status
 * icons as a layout stress case.
 */
using System;
using UnityEngine;

namespace LabScavs
{
    public static class IconHover
    {
        /// <summary>
        /// Kept between the panel and every viewport edge, and subtracted twice from the viewport
        /// size to cap the panel's width and height.
        /// </summary>
        const float Margin = 12f;
        static GUIStyle text;
        /// <summary>
        /// Shared by both draw methods; whenever the shown text changes, the scroll offset goes
        /// back to the top.
        /// </summary>
        static string lastHelp;
        static Vector2 scroll;
        /// <summary>
        /// Starts well below any real frame number so that ContainsScreenPoint stays false until a
        /// panel has been drawn.
        /// </summary>
        static int visibleFrame = -10;
        /// <summary>
        /// In screen pixels with a top-left origin, after GUI.matrix has been applied.
        /// </summary>
        static Rect screenBounds;

        /// <summary>
        /// Expects a bottom-left-origin point and flips y to match screenBounds. It only answers
        /// true for the frame the panel was drawn and the next one: drawn on frame 100, it still
        /// hits on 101 and is false from 102.
        /// </summary>
        public static bool ContainsScreenPoint(Vector2 bottomLeftPoint)
        {
            return visibleFrame >= Time.frameCount - 1 && screenBounds.Contains(new Vector2(bottomLeftPoint.x, Screen.height - bottomLeftPoint.y));
        }

        /// <summary>
        /// Only consulted while LobbySmokeProbe.Enabled is set.
        /// </summary>
        public static Vector2? VerificationPointer { get; set; }

        public static Vector2 ScreenPointer
        {
            get
            {
                if (LobbySmokeProbe.Enabled && VerificationPointer != null)
                    return VerificationPointer.Value;
                // Without focus or a mouse, returns a point far outside any viewport so that hover
                // tests miss.
                if (!Application.isFocused || UnityEngine.InputSystem.Mouse.current == null)
                    return new Vector2(-10000f, -10000f);
                UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
                // The Input System reports y from the bottom, so y is flipped into GUI top-left
                // coordinates.
                return new Vector2(mouse.position.x.ReadValue(), Screen.height - mouse.position.y.ReadValue());
            }
        }

        public static void Draw(Rect viewport, Vector2 pointer, string help)
        {
            if (string.IsNullOrEmpty(help))
            {
                return;
            }

            // Built on the first call from inside OnGUI, since GUI.skin is only usable there; the
            // font and size are captured at that point.
            if (text == null)
            {
                text = new GUIStyle(GUI.skin.label)
                {
                    font = CharacterUi.Font,
                    fontSize = UiTuning.Current.tooltipText,
                    wordWrap = true,
                    richText = false,
                    padding = new RectOffset()
                };
            }
            // The colour is reapplied on every call so that theme changes show up.
            text.normal.textColor = UiTheme.ContentColor(UiTheme.Text);

            float width = Mathf.Min(310f, viewport.width - Margin * 2f);
            if (lastHelp != help)
            {
                lastHelp = help;
                scroll = Vector2.zero;
            }

            // The 24 is 12 px of padding on each side of the text.
            float textWidth = width - 24f;
            float height = text.CalcHeight(new GUIContent(help), textWidth);
            float boxHeight = Mathf.Min(height + 24f, viewport.height - Margin * 2f);
            // Example: text 500 high in a viewport 400 high gives boxHeight min(524, 376) = 376;
            // 500 > 352, so it scrolls.
            bool scrolls = height > boxHeight - 24f;
            if (scrolls)
            {
                // Leaves 18 px for the vertical scrollbar and rewraps, because the narrower text
                // can gain lines.
                textWidth -= 18f;
                height = text.CalcHeight(new GUIContent(help), textWidth);
            }
            // Offset 16 px right of and 12 px above the pointer, then clamped inside the viewport.
            // With a viewport spanning 0–800 and width 310, x can be at most 478.
            Rect box = new Rect(Mathf.Clamp(pointer.x + 16f, viewport.x + Margin, viewport.xMax - width - Margin), Mathf.Clamp(pointer.y - boxHeight - 12f, viewport.y + Margin, viewport.yMax - boxHeight - Margin), width, boxHeight);
            // Mapped through GUI.matrix so the recorded bounds stay in real screen pixels when the
            // GUI is scaled.
            Vector2 minimum = GUI.matrix.MultiplyPoint3x4(box.min);
            Vector2 maximum = GUI.matrix.MultiplyPoint3x4(box.max);
            screenBounds = new Rect(minimum, maximum - minimum);
            visibleFrame = Time.frameCount;
            Color color = GUI.color;
            // The panel is drawn at white so a caller's tint doesn't colour it; the caller's
            // colour is restored at the end.
            GUI.color = Color.white;
            UiTheme.Panel(box, false, UiTheme.Gold);
            if (scrolls)
            {
                scroll = GUI.BeginScrollView(new Rect(box.x + 12f, box.y + 12f, width - 24f, boxHeight - 24f), scroll, new Rect(0f, 0f, textWidth, height));
                UiTheme.DrawText(new Rect(0f, 0f, textWidth, height), help, text);
                GUI.EndScrollView();
            }
            else
            {
                UiTheme.DrawText(new Rect(box.x + 12f, box.y + 12f, width - 24f, boxHeight - 24f), help, text);
            }

            GUI.color = color;
        }

        public static void DrawComparison(Rect viewport, Vector2 pointer, string candidate, string equipped, string changes)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                return;
            }

            if (text == null)
            {
                text = new GUIStyle(GUI.skin.label)
                {
                    font = CharacterUi.Font,
                    fontSize = UiTuning.Current.tooltipText,
                    wordWrap = true,
                    richText = false,
                    padding = new RectOffset()
                };
            }
            text.normal.textColor = UiTheme.ContentColor(UiTheme.Text);

            string candidateHeading = "待装备\n" + candidate;
            string equippedHeading = "当前装备\n" + equipped;
            // The joined string only serves as the change key for resetting the scroll.
            string help = candidateHeading + equippedHeading + changes;
            if (lastHelp != help)
            {
                lastHelp = help;
                scroll = Vector2.zero;
            }

            float width = Mathf.Min(620f, viewport.width - Margin * 2f);
            float contentWidth = width - 24f;
            // Two columns with a 24 px gutter. Example: width 620 gives content 596 and columns of
            // 286.
            float columnWidth = (contentWidth - 24f) / 2f;
            float candidateHeight = text.CalcHeight(new GUIContent(candidateHeading), columnWidth);
            float equippedHeight = text.CalcHeight(new GUIContent(equippedHeading), columnWidth);
            float rowHeight = Mathf.Max(candidateHeight, equippedHeight);
            float changesHeight = text.CalcHeight(new GUIContent(changes), contentWidth);
            // The 20 px gap between the row and the change list holds the horizontal divider at
            // rowHeight + 9.
            float height = rowHeight + 20f + changesHeight;
            float boxHeight = Mathf.Min(height + 24f, viewport.height - Margin * 2f);
            bool scrolls = height > boxHeight - 24f;
            // Every measurement is redone at the narrower width, since column and list heights all
            // depend on it.
            if (scrolls)
            {
                contentWidth -= 18f;
                columnWidth = (contentWidth - 24f) / 2f;
                candidateHeight = text.CalcHeight(new GUIContent(candidateHeading), columnWidth);
                equippedHeight = text.CalcHeight(new GUIContent(equippedHeading), columnWidth);
                rowHeight = Mathf.Max(candidateHeight, equippedHeight);
                changesHeight = text.CalcHeight(new GUIContent(changes), contentWidth);
                height = rowHeight + 20f + changesHeight;
            }

            Rect box = new Rect(Mathf.Clamp(pointer.x + 16f, viewport.x + Margin, viewport.xMax - width - Margin),
                Mathf.Clamp(pointer.y - boxHeight - 12f, viewport.y + Margin, viewport.yMax - boxHeight - Margin), width, boxHeight);
            Vector2 minimum = GUI.matrix.MultiplyPoint3x4(box.min);
            Vector2 maximum = GUI.matrix.MultiplyPoint3x4(box.max);
            screenBounds = new Rect(minimum, maximum - minimum);
            visibleFrame = Time.frameCount;
            Color color = GUI.color;
            GUI.color = Color.white;
            UiTheme.Panel(box, false, UiTheme.Gold);
            Rect content = new Rect(box.x + 12f, box.y + 12f, width - 24f, boxHeight - 24f);
            if (scrolls)
            {
                scroll = GUI.BeginScrollView(content, scroll, new Rect(0f, 0f, contentWidth, height));
            }
            else
            {
                // A group is used when not scrolling so the local coordinates below work in both
                // branches; each Begin must be matched by its End.
                GUI.BeginGroup(content);
            }

            UiTheme.DrawText(new Rect(0f, 0f, columnWidth, candidateHeight), candidateHeading, text);
            UiTheme.DrawText(new Rect(columnWidth + 24f, 0f, columnWidth, equippedHeight), equippedHeading, text);
            // A 1 px vertical divider placed near the middle of the 24 px gutter.
            UiTheme.Fill(new Rect(columnWidth + 11f, 0f, 1f, rowHeight), UiTheme.Teal);
            UiTheme.Fill(new Rect(0f, rowHeight + 9f, contentWidth, 1f), UiTheme.Teal);
            UiTheme.DrawText(new Rect(0f, rowHeight + 20f, contentWidth, changesHeight), changes, text);
            if (scrolls)
            {
                GUI.EndScrollView();
            }
            else
            {
                GUI.EndGroup();
            }

            GUI.color = color;
        }
    }

    public sealed partial class IconLayoutProbe : MonoBehaviour
    {
        string output;
        string role;
        int last;
        bool fixture;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Only added when the lobby probe is on and the mode argument isn't "server".
            if (LobbySmokeProbe.Enabled && TrainingSession.Argument("-labscavs-mode") != "server") new GameObject("UI layout verification").AddComponent<IconLayoutProbe>();
        }

        /// <summary>
        /// Uses real-time waits so the sequence doesn't depend on timeScale. A "ready" request is
        /// sent only when a room screen exists, then "guide" and "panels", each followed by half a
        /// second.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(1f);
            RoomScreen screen = FindFirstObjectByType<RoomScreen>();
            if (screen != null)
            {
                // Decides the prefix of the output file names; Send falls back to "ui" when no
                // room was found.
                role = screen.IsRoomHost ? "room_creator" : "room_member";
                yield return Send(new Request { action = "ready", negative = true });
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return Send(new Request { action = "guide", negative = true });
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Send(new Request { action = "panels", negative = true });
            yield return new WaitForSecondsRealtime(0.5f);
            // Only after this does OnGUI draw the stress fixture; replies sent before it record
            // fixture as false.
            fixture = true;
            last = Time.frameCount;
            yield return new WaitForSecondsRealtime(0.25f);
        }

        void OnGUI()
        {
            // Draws only during Repaint events, so layout and input events add nothing.
            if (!fixture || Event.current.type != EventType.Repaint) return;
            // A lower depth draws on top of other OnGUI scripts.
            GUI.depth = -20;
            // A 200×10 anchor centred horizontally at mid-height, filled green so the icon row's
            // reference bounds are visible.
            Rect anchor = new Rect(Screen.width * 0.5f - 100f, Screen.height * 0.5f, 200f, 10f);
            GUI.Label(new Rect(anchor.x - 25f, anchor.y - 50f, 320f, 42f), "UI 换行压力检查 · 示例图标");
            Color oldColor = GUI.color;
            GUI.color = Color.green;
            GUI.DrawTexture(anchor, Texture2D.whiteTexture);
            GUI.color = Color.white;
            SkillPresentation data = SkillCatalog.Current.Data.presentation;
            var entries = new System.Collections.Generic.List<TimedStatusHud.Entry>();
            // 14 shield and 11 taunt entries, 25 in all, to force the status row to wrap.
            for (int index = 0; index < 14; index++) entries.Add(new TimedStatusHud.Entry { Id = "shield", Icon = data.shieldStatusIcon, Remaining = 3f });
            for (int index = 0; index < 11; index++) entries.Add(new TimedStatusHud.Entry { Id = "taunt", Icon = data.tauntStatusIcon, Remaining = 2f, Negative = true });
            TimedStatusHud.DrawEntries(anchor, entries);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Answers one layout request once the HUD and panels have drawn a frame: what the HUD,
        /// the character panel and the status icons show as help goes to
        /// role-layout-action.json in the lobby probe's folder, with a capture beside it outside
        /// batch mode. Requests are numbered in the order sent.
        /// </summary>
        System.Collections.IEnumerator Send(Request request)
        {
            // Resolved once from the lobby-probe argument and reused for later requests.
            output ??= System.IO.Path.GetFullPath(TrainingSession.Argument("-labscavs-lobby-smoke"));
            role ??= "ui";
            request.id = ++last;
            // Waiting for the end of the frame lets the HUD and panels draw, so their visible help
            // strings and the capture reflect this frame.
            yield return new WaitForEndOfFrame();
            RoomScreen screen = FindFirstObjectByType<RoomScreen>();
            var reply = new Reply
            {
                command = request.id,
                passiveHelp = CombatHud.VisibleHelp,
                panelHelp = screen != null ? screen.CharacterPanel.VisibleSkillHelp : "",
                statusHelp = TimedStatusHud.VisibleHelp,
                fixture = fixture
            };
            // Example: a room creator's ready request writes room_creator-layout-ready.json.
            string path = System.IO.Path.Combine(output, role + "-layout-" + request.action);
            System.IO.File.WriteAllText(path + ".json", JsonUtility.ToJson(reply, true));
            if (!Application.isBatchMode) ScreenCapture.CaptureScreenshot(path + ".png");
        }

        /// <summary>
        /// JsonUtility handles serializable classes with public fields, hence the plain field
        /// layout.
        /// </summary>
        [Serializable]
        sealed class Request
        {
            public int id;
            public int index;
            public string action;
            public bool negative;
        }

        [Serializable]
        sealed class Reply
        {
            /// <summary>
            /// Holds the id given to the request by Send.
            /// </summary>
            public int command;
            public string passiveHelp;
            public string panelHelp;
            public string statusHelp;
            public bool fixture;
        }
    }
}
