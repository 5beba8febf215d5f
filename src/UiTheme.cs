/*
 * Builds and caches IMGUI styles and textures from the palette and sizes in UiTuning, which loads
 * one JSON file once, range-checks it and parses its hex colors. Tile recolors a border mask into
 * a fill and edge texture, and Button, Field and PanelStyle build on those tiles. ApplySkin writes
 * them into the current GUI.skin. DrawText, DrawButton and DrawGrid shrink a style's font until
 * the text fits its rect, then restore the size. Any palette access can throw
 * InvalidDataException, because the first call of UiTuning.Current validates the data.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LabScavs
{
    // Immutable presentation shared by HUD and menus. Kenney border tiles are
    // recolored into buttons, fields and panels; headings use the bundled Noto
    // CJK serif face and fall back to the character UI font.
    public static class UiTheme
    {
        /// <summary>
        /// The skin object patched last. ApplySkin compares by reference, so a new GUI.skin
        /// instance is patched again, while the same instance is never patched twice.
        /// </summary>
        static GUISkin applied;
        static Texture2D background, emblem;
        /// <summary>
        /// Built on the first Panel call with the palette current at that moment and reused
        /// afterwards.
        /// </summary>
        static GUIStyle panel, card;
        static Font headingFont;
        /// <summary>
        /// Each accessor reads UiTuning.Current, so the first use anywhere triggers the JSON load
        /// and validation.
        /// </summary>
        public static Color Ink => UiTuning.Current.Ink;
        public static Color Surface => UiTuning.Current.Surface;
        public static Color Raised => UiTuning.Current.Raised;
        public static Color Text => UiTuning.Current.Text;
        public static Color Muted => UiTuning.Current.Muted;
        public static Color Gold => UiTuning.Current.Gold;
        public static Color Teal => UiTuning.Current.Teal;
        /// <summary>
        /// Keyed by mask family plus the RGBA hex of fill and edge, so equal colors share one
        /// texture. Entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Texture2D> tiles = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Button styles cached per font size. The Draw methods restore fontSize after fitting, so
        /// these shared instances keep their size between calls.
        /// </summary>
        static readonly Dictionary<int, GUIStyle> primary = new Dictionary<int, GUIStyle>(), simple = new Dictionary<int, GUIStyle>();

        public static Font HeadingFont
        {
            get
            {
                // Caches the first non-null result. If both the resource and the fallback are
                // null, the lookup repeats on every access.
                if (headingFont != null) return headingFont;
                var cjk = Resources.Load<Font>("Fonts/NotoSerifCJKsc-Regular") ?? CharacterUi.Font;
                headingFont = cjk;
                return cjk;
            }
        }

        public static void ApplySkin()
        {
            // Reference check, so repeated calls within a frame do no work.
            if (applied == GUI.skin) return;
            applied = GUI.skin;
            applied.font = CharacterUi.Font;
            applied.label.normal.textColor = ContentColor(Text);
            // An empty RectOffset removes the default label padding, so labels start exactly at
            // their rect.
            applied.label.padding = new RectOffset();
            applied.label.alignment = TextAnchor.MiddleLeft;
            // The skin button is the undecorated variant, at the characterButton size from tuning.
            applied.button = Button(UiTuning.Current.characterButton, false, false);
            applied.box = PanelStyle(Surface, true);
            applied.box.normal.textColor = ContentColor(Text);
            applied.textField = Field(UiTuning.Current.menuText);
            // Copies the patched text field so that areas share its tiles and only add wrapping.
            applied.textArea = new GUIStyle(applied.textField) { wordWrap = true };
            // Horizontal scrollbars reuse the vertical textures, so the Tile cache is consulted
            // only for the vertical pair.
            applied.verticalScrollbar.normal.background = Tile(Ink, Ink, "Plain");
            applied.verticalScrollbarThumb.normal.background = Tile(Raised, Teal, "Plain");
            applied.horizontalScrollbar.normal.background = applied.verticalScrollbar.normal.background;
            applied.horizontalScrollbarThumb.normal.background = applied.verticalScrollbarThumb.normal.background;
            applied.horizontalSlider.normal.background = Tile(Ink, Teal, "Plain");
            // A 5-pixel border keeps the tile's edges unstretched under nine-slice scaling, while
            // the middle stretches to the 12-pixel track.
            applied.horizontalSlider.border = new RectOffset(5, 5, 5, 5);
            applied.horizontalSlider.fixedHeight = 12f;
            applied.horizontalSliderThumb.normal.background = Tile(Gold, Gold, "Plain");
            // Hover and active share the Text-filled thumb, so dragging looks the same as
            // hovering.
            applied.horizontalSliderThumb.hover.background = Tile(Text, Gold, "Plain");
            applied.horizontalSliderThumb.active.background = applied.horizontalSliderThumb.hover.background;
            applied.horizontalSliderThumb.border = new RectOffset(5, 5, 5, 5);
            applied.horizontalSliderThumb.fixedWidth = 14f;
            applied.horizontalSliderThumb.fixedHeight = 18f;
        }

        /// <summary>
        /// Allocates a new style on every call. The heading face applies only when the text is bold
        /// and at least size 19: Label(18, true) stays in the character font, while Label(20, true)
        /// switches.
        /// </summary>
        public static GUIStyle Label(int size, bool bold = false, Color? color = null)
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                font = bold && size >= 19 ? HeadingFont : CharacterUi.Font,
                fontSize = size,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                padding = new RectOffset(),
                richText = false
            };
            style.normal.textColor = ContentColor(color ?? Text);
            return style;
        }

        /// <summary>
        /// Returns the caller's style untouched when not starting. Otherwise it recolors a copy, so
        /// shared styles keep their color.
        /// </summary>
        public static GUIStyle ModeStartStyle(GUIStyle original, bool starting = true)
        {
            if (!starting) return original;
            var style = new GUIStyle(original);
            style.normal.textColor = ContentColor(UiTuning.Current.ModeStartColor);
            return style;
        }

        /// <summary>
        /// Steps the size down by one from the style's size, or fontBase when the size is 0, until
        /// the height fits and, for non-wrapping styles, the width fits too. With size 24 and
        /// minimumTextSize 12, it tests 24 through 13. If none fits, the loop exits at 12 untested
        /// and 12 is used. When the start is at or below the minimum, the loop never runs. The
        /// style is left at the chosen size, so callers must restore it.
        /// </summary>
        static int Fit(Rect rect, GUIContent content, GUIStyle style)
        {
            int starting = style.fontSize > 0 ? style.fontSize : UiTuning.Current.fontBase;
            int smallest = Mathf.Min(starting, UiTuning.Current.minimumTextSize);
            int size = starting;
            for (; size > smallest; size--)
            {
                style.fontSize = size;
                // The 0.1 slack absorbs float rounding in CalcHeight and CalcSize, so exact fits
                // are not rejected.
                if (style.CalcHeight(content, rect.width) <= rect.height + .1f &&
                    (style.wordWrap || style.CalcSize(content).x <= rect.width + .1f))
                    break;
            }
            style.fontSize = size;
            return size;
        }

        public static void DrawText(Rect rect, string text, GUIStyle style,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // Null text is drawn as an empty label.
            var content = new GUIContent(text ?? "");
            int original = style.fontSize;
            // The finally block restores the caller's size even if drawing throws.
            // UiTextAudit.Record is passed both the fitted style and that original size.
            try { Fit(rect, content, style); UiTextAudit.Record(rect, content, style, original, file, line); GUI.Label(rect, content, style); }
            finally { style.fontSize = original; }
        }

        /// <summary>
        /// Forwards the caller's file and line explicitly, so the recorded location is the real
        /// call site and not this overload.
        /// </summary>
        public static bool DrawButton(Rect rect, string text, GUIStyle style,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        { return DrawButton(rect, new GUIContent(text ?? ""), style, file, line); }

        public static bool DrawButton(Rect rect, GUIContent content, GUIStyle style,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            int original = style.fontSize;
            // Returns GUI.Button's click result after the same fitting and restore as DrawText.
            try { Fit(rect, content, style); UiTextAudit.Record(rect, content, style, original, file, line); return GUI.Button(rect, content, style); }
            finally { style.fontSize = original; }
        }

        /// <summary>
        /// Fits every label into one cell-sized probe and uses the smallest result, so all cells
        /// share one size. For a 300x80 rect with 3 columns and 5 labels, rows = ceil(5/3) = 2, so
        /// the probe is 100x40 minus the style margins. With no labels, rows clamp to 1 and no
        /// fitting happens.
        /// </summary>
        public static int DrawGrid(Rect rect, int selected, string[] labels, int columns,
            GUIStyle style, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            int original = style.fontSize;
            int size = original > 0 ? original : UiTuning.Current.fontBase;
            var probe = new Rect(0, 0, rect.width / columns - style.margin.horizontal,
                rect.height / Mathf.Max(1, Mathf.CeilToInt(labels.Length / (float)columns)) - style.margin.vertical);
            try
            {
                // Resets to the original before each label, because Fit leaves the style shrunk
                // and the next label would otherwise start from the previous result.
                foreach (var label in labels) { style.fontSize = original; size = Mathf.Min(size, Fit(probe, new GUIContent(label), style)); }
                style.fontSize = size;
                // Each label is recorded against the shared probe and final size, not against its
                // own cell.
                foreach (var label in labels) UiTextAudit.Record(probe, new GUIContent(label), style, original, file, line);
                return GUI.SelectionGrid(rect, selected, labels, columns, style);
            }
            finally { style.fontSize = original; }
        }
        /// <summary>
        /// In a linear color space project, passes the color through Color.gamma before IMGUI uses
        /// it. In gamma space the value is returned unchanged.
        /// </summary>
        public static Color ContentColor(Color value)
        {
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? value.gamma : value;
        }

        /// <summary>
        /// Important buttons use Surface tinted 8% toward Gold, with a gold edge. Others use Raised
        /// with a teal edge pulled 24% toward Surface. Decorated buttons use the Button mask with
        /// 14-pixel borders, plain ones the Plain mask with 2-pixel borders. The on* states show
        /// the selected look for toggles and grids. A new style is built per call.
        /// </summary>
        public static GUIStyle Button(int size, bool important = false, bool decorated = true)
        {
            var fill = important ? Color.Lerp(Surface, Gold, .08f) : Raised;
            var edge = important ? Gold : Color.Lerp(Teal, Surface, .24f);
            var style = new GUIStyle(GUI.skin.button)
            {
                font = CharacterUi.Font,
                fontSize = size,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(decorated ? 14 : 2, decorated ? 14 : 2,
                    decorated ? 14 : 2, decorated ? 14 : 2),
                padding = new RectOffset(8, 8, 0, 0),
                margin = new RectOffset(2, 2, 1, 1)
            };
            string family = decorated ? "Button" : "Plain";
            style.normal.background = Tile(fill, edge, family);
            style.hover.background = Tile(Color.Lerp(fill, Text, .07f), Gold, family);
            style.active.background = Tile(Color.Lerp(fill, Ink, .3f), Gold, family);
            style.focused.background = style.hover.background;
            style.onNormal.background = Tile(Color.Lerp(Surface, Teal, .25f), Gold, family);
            style.onHover.background = Tile(Color.Lerp(Surface, Teal, .40f), Gold, family);
            style.onActive.background = style.active.background;
            style.onFocused.background = style.onHover.background;
            // Off-state text is gold for important buttons, while the selected (on) states always
            // use Text.
            style.normal.textColor = style.hover.textColor =
                style.active.textColor = style.focused.textColor = ContentColor(important ? Gold : Text);
            style.onNormal.textColor = style.onHover.textColor =
                style.onActive.textColor = style.onFocused.textColor = ContentColor(Text);
            return style;
        }

        /// <summary>
        /// Returns one shared instance per size, so callers that mutate it affect every user of
        /// that size.
        /// </summary>
        public static GUIStyle Primary(int size)
        {
            if (!primary.TryGetValue(size, out var style))
                primary[size] = style = Button(size, true);
            return style;
        }

        public static GUIStyle PlainButton(int size)
        {
            if (!simple.TryGetValue(size, out var style))
                simple[size] = style = Button(size, false, false);
            return style;
        }

        /// <summary>
        /// The top and bottom bars span the full width, and the side bars are inset by the
        /// thickness, so corners are not painted twice. Painting them twice would darken
        /// translucent colors. For a 100x50 rect at thickness 2, each side bar is 2x46.
        /// </summary>
        public static void Outline(Rect rect, Color color, float thickness = 1f)
        {
            Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.y + thickness, thickness, rect.height - 2f * thickness), color);
            Fill(new Rect(rect.xMax - thickness, rect.y + thickness, thickness, rect.height - 2f * thickness), color);
        }

        /// <summary>
        /// Draws the texture over rect everywhere except where it overlaps exclusion. Without an
        /// overlap, the whole texture is drawn once. Otherwise the four bands above, left of, right
        /// of and below the overlap are drawn separately. Bands of zero size are dropped by
        /// TextureRegion.
        /// </summary>
        public static void TextureOutside(Rect rect, Texture2D texture, Rect exclusion)
        {
            var hidden = Rect.MinMaxRect(Mathf.Max(rect.x, exclusion.x), Mathf.Max(rect.y, exclusion.y),
                Mathf.Min(rect.xMax, exclusion.xMax), Mathf.Min(rect.yMax, exclusion.yMax));
            if (hidden.width <= 0 || hidden.height <= 0) { GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true); return; }
            TextureRegion(rect, texture, new Rect(rect.x, rect.y, rect.width, hidden.y - rect.y));
            TextureRegion(rect, texture, new Rect(rect.x, hidden.y, hidden.x - rect.x, hidden.height));
            TextureRegion(rect, texture, new Rect(hidden.xMax, hidden.y, rect.xMax - hidden.xMax, hidden.height));
            TextureRegion(rect, texture, new Rect(rect.x, hidden.yMax, rect.width, rect.yMax - hidden.yMax));
        }
        /// <summary>
        /// BeginGroup clips to the band and makes its origin (0, 0), so drawing the full rect
        /// offset by the band's origin shows exactly the band's slice of the same ScaleToFit image.
        /// </summary>
        static void TextureRegion(Rect rect, Texture2D texture, Rect visible)
        {
            if (visible.width <= 0 || visible.height <= 0) return;
            GUI.BeginGroup(visible);
            GUI.DrawTexture(new Rect(rect.x - visible.x, rect.y - visible.y, rect.width, rect.height), texture, ScaleMode.ScaleToFit, true);
            GUI.EndGroup();
        }
        static Texture2D rightMouse;          // Drawn glyph: Unity's UTF-16 font
        public static void MouseRightIcon(Rect rect)   // atlases cannot contain 🖱.
        {
            if (rightMouse == null)
            {
                // Built once and kept. HideAndDontSave keeps it out of scene saving and asset
                // unloading.
                rightMouse = new Texture2D(32, 44, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear,
                  wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color[32 * 44];
                for (int y = 0; y < 44; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Signed distance to a rounded rectangle centered at (15.5, 21.5), with
                        // half extents 5 by 12 and corner radius 8, so d is negative inside a body
                        // about 26 by 40 pixels.
                        var q = new Vector2(Mathf.Abs(x - 15.5f) - 5, Mathf.Abs(y - 21.5f) - 12);
                        float d = new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0) - 8;
                        // Alpha peaks at d = -1 and fades to 0 one pixel either side, drawing an
                        // anti-aliased outline just inside the edge.
                        float a = Mathf.Clamp01(1 - Mathf.Abs(d + 1));
                        // Texture rows start at the bottom, so y > 28 is the upper part. Inside
                        // the body, this fills the upper-right region, a horizontal seam near row
                        // 28 and a vertical divider above it.
                        if (d < -1 && ((y > 28 && x > 16) || Mathf.Abs(y - 28) < 1 || (y > 28 && Mathf.Abs(x - 15.5f) < 1)))
                            a = 1;
                        // Pixels are white with varying alpha, so GUI.color alone decides the
                        // drawn color.
                        pixels[y * 32 + x] = new Color(1, 1, 1, a);
                    }
                rightMouse.SetPixels(pixels);
                // Uploads without mipmaps and discards the CPU copy, so later SetPixels calls on
                // this texture would fail.
                rightMouse.Apply(false, true);
            }
            // GUI.color multiplies the white glyph to Text, then the prior tint is restored for
            // later draws.
            var prior = GUI.color; GUI.color = Text;
            GUI.DrawTexture(rect, rightMouse, ScaleMode.ScaleToFit, true);
            GUI.color = prior;
        }

        /// <summary>
        /// Plain tiles on an Ink fill. The edge turns gold on focus, and hover reuses the normal
        /// texture, so only focus changes the look.
        /// </summary>
        public static GUIStyle Field(int size)
        {
            var style = new GUIStyle(GUI.skin.textField)
            {
                font = CharacterUi.Font,
                fontSize = size,
                border = new RectOffset(12, 12, 12, 12),
                padding = new RectOffset(12, 12, 2, 2)
            };
            style.normal.background = Tile(Ink, Color.Lerp(Raised, Teal, .4f), "Plain");
            style.focused.background = Tile(Ink, Gold, "Plain");
            style.hover.background = style.normal.background;
            style.normal.textColor = style.focused.textColor = style.hover.textColor = ContentColor(Text);
            return style;
        }

        /// <summary>
        /// Starts from an empty GUIStyle, not a skin style, so it carries no font or text settings.
        /// The 14-pixel border matches the decorated tile's nine-slice.
        /// </summary>
        static GUIStyle PanelStyle(Color fill, bool decorated = true)
        {
            var style = new GUIStyle
            {
                border = new RectOffset(14, 14, 14, 14),
                padding = new RectOffset(12, 12, 12, 12)
            };
            style.normal.background = Tile(fill, Color.Lerp(Teal, Ink, .32f), decorated ? "Panel" : "Plain");
            return style;
        }

        /// <summary>
        /// GUIStyle.Draw only paints, so non-Repaint events return early. Elevated panels use the
        /// Raised, plain-bordered card, and normal ones use the decorated Surface panel.
        /// </summary>
        public static void Panel(Rect rect, bool elevated = false, Color? accent = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (panel == null)
            {
                panel = PanelStyle(Surface, true);
                card = PanelStyle(Raised, false);
            }
            (elevated ? card : panel).Draw(rect, GUIContent.none, false, false, false, false);
        }

        public static void Divider(Rect rect, Color? color = null)
        {
            Fill(rect, color ?? Color.Lerp(Teal, Surface, .64f));
        }

        /// <summary>
        /// Tints the built-in white texture with GUI.color and restores the prior tint afterwards.
        /// </summary>
        public static void Fill(Rect rect, Color color)
        {
            var prior = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prior;
        }

        /// <summary>
        /// Paints solid Ink, then the illustration cropped to fill, then an Ink veil at 22% alpha,
        /// or 90% when the illustration is off. If the resource is missing, the load is retried on
        /// every call.
        /// </summary>
        public static void Backdrop(Rect rect, bool illustration = true)
        {
            Fill(rect, Ink);
            if (background == null) background = Resources.Load<Texture2D>("UI/LabyrinthDusk");
            if (illustration && background != null) GUI.DrawTexture(rect, background, ScaleMode.ScaleAndCrop);
            Fill(rect, new Color(Ink.r, Ink.g, Ink.b, illustration ? .22f : .9f));
        }

        /// <summary>
        /// Exact string match against four fixed profession names. Any other name, including null,
        /// gets Teal.
        /// </summary>
        public static Color Profession(string name)
        {
            switch (name)
            {
                case "战士": return UiTuning.Current.WarriorColor;
                case "猎人": return UiTuning.Current.HunterColor;
                case "法师": return UiTuning.Current.MageColor;
                case "牧师": return UiTuning.Current.PriestColor;
                default: return Teal;
            }
        }

        /// <summary>
        /// Builds a 96x96 diamond once from Manhattan distance to the center. Beyond 47 it is
        /// clear, 44 to 47 is an Ink rim, 36 to 44 is a white band and the core is Ink. The tint
        /// colors the white band and also multiplies the Ink parts. A 6-pixel cross spanning the
        /// middle half is then filled on top. For a 64x64 rect, the vertical bar is 6x32, starting
        /// 16 pixels down.
        /// </summary>
        public static void Emblem(Rect rect, Color color)
        {
            if (emblem == null)
            {
                emblem = new Texture2D(96, 96, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                var pixels = new Color[96 * 96];
                for (int y = 0; y < 96; y++)
                    for (int x = 0; x < 96; x++)
                    {
                        float d = Mathf.Abs(x - 47.5f) + Mathf.Abs(y - 47.5f);
                        pixels[y * 96 + x] = d > 47 ? Color.clear : d > 44 ? Ink : d > 36 ? Color.white : Ink;
                    }
                emblem.SetPixels(pixels);
                emblem.Apply(false, true);
            }
            var prior = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, emblem);
            GUI.color = prior;
            Fill(new Rect(rect.center.x - 3, rect.y + rect.height * .25f, 6, rect.height * .5f), color);
            Fill(new Rect(rect.x + rect.width * .25f, rect.center.y - 3, rect.width * .5f, 6), color);
        }

        /// <summary>
        /// The key looks like "Plain|&lt;fill RGBA hex&gt;|&lt;edge RGBA hex&gt;". A missing mask
        /// resource throws InvalidOperationException instead of returning null.
        /// </summary>
        static Texture2D Tile(Color fill, Color edge, string family = "Button")
        {
            string key = family + "|" + ColorUtility.ToHtmlStringRGBA(fill) + "|" + ColorUtility.ToHtmlStringRGBA(edge);
            if (tiles.TryGetValue(key, out var cached)) return cached;
            var source = Resources.Load<Texture2D>("UI/Kenney/" + family + "Border");
            if (source == null) throw new InvalidOperationException("Kenney UI assets are missing: " + family);
            var mask = source.GetPixels();
            var tile = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
            var pixels = new Color[mask.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Mask alpha 0 gives the fill, 1 gives the edge, and partial alpha blends between
                // them. The result's alpha is then forced to the fill's alpha, so the whole tile
                // shares one opacity.
                var color = Color.Lerp(fill, edge, mask[i].a);
                color.a = fill.a;
                pixels[i] = color;
            }
            tile.SetPixels(pixels);
            tile.Apply(false, true);
            tiles[key] = tile;
            return tile;
        }
    }

    /// <summary>
    /// JsonUtility fills only the public fields. The Color properties are derived by Current after
    /// validation.
    /// </summary>
    [Serializable]
    public sealed class UiTuning
    {
        /// <summary>
        /// Every int here must fall within 8 to 80 inclusive, enforced by the reflection loop in
        /// Current.
        /// </summary>
        public int hudTitle, hudText, hudSmall, hudKey, minimumTextSize,
            characterStatText,
            fontBase, menuTitle, menuText, menuSmall, ping, pingHint, characterHeading,
            characterSection, characterText, characterMuted, tooltipTitle, tooltipText,
            characterButton, characterName, healthLabel;
        public string shieldBarColor, statHigherColor, statLowerColor, inkColor, surfaceColor,
            raisedColor, textColor, mutedColor,
            goldColor, tealColor, modeStartColor, warriorColor, hunterColor,
            mageColor, priestColor;
        public string[] appearanceSwatches;
        public CombatHudTuning combatHud;
        public SkillFrameTuning skillFrames;
        public CharacterPreviewTuning characterPreview;

        /// <summary>
        /// Assigned only after every check passes, so a failed load leaves it null and the next
        /// access reads the file again.
        /// </summary>
        static UiTuning current;
        public Color WarriorColor { get; private set; }
        public Color HunterColor { get; private set; }
        public Color MageColor { get; private set; }
        public Color PriestColor { get; private set; }
        public Color[] AppearanceSwatches { get; private set; }
        public Color Ink { get; private set; }
        public Color Surface { get; private set; }
        public Color Raised { get; private set; }
        public Color Text { get; private set; }
        public Color Muted { get; private set; }
        public Color Gold { get; private set; }
        public Color Teal { get; private set; }
        public Color ModeStartColor { get; private set; }
        public Color StatHigherColor { get; private set; }
        public Color StatLowerColor { get; private set; }
        public Color ShieldBarColor { get; private set; }

        public static UiTuning Current
        {
            get
            {
                if (current != null) return current;
                var value = JsonUtility.FromJson<UiTuning>(TuningJson.Read("ui-style.json"));
                // FromJson returning null is treated as malformed data.
                if (value == null) throw new InvalidDataException("UI style JSON is invalid.");
                // Checks every public int field by reflection, so any int field added to this
                // class is range-checked without extra code.
                foreach (var field in typeof(UiTuning).GetFields())
                    if (field.FieldType == typeof(int) && ((int)field.GetValue(value) < 8 || (int)field.GetValue(value) > 80))
                        throw new InvalidDataException("UI font size is invalid: " + field.Name);
                Color shield, higher, lower;
                if (!ColorUtility.TryParseHtmlString(value.shieldBarColor, out shield)) throw new InvalidDataException("UI shield bar color is invalid.");
                if (!ColorUtility.TryParseHtmlString(value.statHigherColor, out higher) || !ColorUtility.TryParseHtmlString(value.statLowerColor, out lower))
                    throw new InvalidDataException("UI stat comparison color is invalid.");
                value.StatHigherColor = higher;
                value.StatLowerColor = lower;
                value.ShieldBarColor = shield;
                // degreesPerPixel must be in (0, 3] and pitchLimit in [15, 85].
                if (value.characterPreview == null || value.characterPreview.degreesPerPixel <= 0 ||
                    value.characterPreview.degreesPerPixel > 3 || value.characterPreview.pitchLimit < 15 ||
                    value.characterPreview.pitchLimit > 85) throw new InvalidDataException("Character preview presentation is invalid.");
                value.Ink = Hex(value.inkColor, "inkColor");
                value.Surface = Hex(value.surfaceColor, "surfaceColor");
                value.Raised = Hex(value.raisedColor, "raisedColor");
                value.Text = Hex(value.textColor, "textColor");
                value.Muted = Hex(value.mutedColor, "mutedColor");
                value.Gold = Hex(value.goldColor, "goldColor");
                value.Teal = Hex(value.tealColor, "tealColor");
                value.ModeStartColor = Hex(value.modeStartColor, "modeStartColor");
                value.WarriorColor = Hex(value.warriorColor, "warriorColor");
                value.HunterColor = Hex(value.hunterColor, "hunterColor");
                value.MageColor = Hex(value.mageColor, "mageColor");
                value.PriestColor = Hex(value.priestColor, "priestColor");
                // Allows 1 to 12 swatches. Each one must also parse as a color further down, or
                // Hex throws.
                if (value.appearanceSwatches == null || value.appearanceSwatches.Length < 1 ||
                    value.appearanceSwatches.Length > 12) throw new InvalidDataException("UI appearance swatches are invalid.");
                // Every combat HUD value is checked against an inclusive range, and a null section
                // fails as well.
                if (value.combatHud == null || value.combatHud.vitalsWidth < 280 || value.combatHud.vitalsWidth > 480 ||
                    value.combatHud.panelOpacity < 0 || value.combatHud.panelOpacity > 1 ||
                    value.combatHud.healthBarHeight < 8 || value.combatHud.healthBarHeight > 24 ||
                value.combatHud.resourceIconSize < 24 || value.combatHud.resourceIconSize > 40 ||
                value.combatHud.statusIconSize < 20 || value.combatHud.statusIconSize > 40 ||
                    value.combatHud.statusGap < 0 || value.combatHud.statusGap > 12 ||
                    value.combatHud.statusStripWidth < 384 || value.combatHud.statusStripWidth > 800)
                    throw new InvalidDataException("Combat HUD presentation is invalid.");
                // Frame thickness must be 1 to 5, and at least 3 prismatic colors are required.
                if (value.skillFrames == null || value.skillFrames.thickness < 1 ||
                    value.skillFrames.thickness > 5 || value.skillFrames.prismaticColors == null ||
                    value.skillFrames.prismaticColors.Length < 3)
                    throw new InvalidDataException("Skill frame presentation is invalid.");
                value.skillFrames.Silver = Hex(value.skillFrames.silverColor, "skillFrames.silverColor");
                value.skillFrames.Gold = Hex(value.skillFrames.goldColor, "skillFrames.goldColor");
                value.skillFrames.Prismatic = Array.ConvertAll(value.skillFrames.prismaticColors, s => Hex(s, "skillFrames.prismaticColors"));
                value.AppearanceSwatches = Array.ConvertAll(value.appearanceSwatches, s => Hex(s, "appearanceSwatches"));
                // Caches and returns only after every parse succeeds.
                return current = value;
            }
        }

        /// <summary>
        /// Wraps ColorUtility.TryParseHtmlString, which accepts #RGB, #RRGGBB, #RGBA, #RRGGBBAA and
        /// some color names. The exception names the failing key.
        /// </summary>
        internal static Color Hex(string value, string key)
        {
            if (!ColorUtility.TryParseHtmlString(value, out var color))
                throw new InvalidDataException("UI palette color is invalid: " + key);
            return color;
        }
    }

    [Serializable]
    public sealed class CombatHudTuning
    {
        /// <summary>
        /// Plain values checked against ranges by UiTuning.Current and not clamped anywhere here.
        /// </summary>
        public float vitalsWidth, panelOpacity, healthBarHeight, resourceIconSize, statusIconSize, statusGap, statusStripWidth;
    }

    [Serializable]
    public sealed class CharacterPreviewTuning { public float degreesPerPixel, pitchLimit; }

    [Serializable]
    public sealed class SkillFrameTuning
    {
        public string silverColor, goldColor; public string[] prismaticColors; public float thickness;
        /// <summary>
        /// Parsed colors set by UiTuning.Current from the string fields above.
        /// </summary>
        public Color Silver {get;internal set;} public Color Gold {get;internal set;} public Color[] Prismatic {get;internal set;}
    }
}
