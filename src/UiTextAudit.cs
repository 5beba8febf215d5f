using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Debug builds report text that still overflows its rect after UiTheme has shrunk it to the
    /// smallest allowed size, once per call site.
    /// </summary>
    public static class UiTextAudit
    {
        private static readonly HashSet<string> reported = new HashSet<string>();

        /// <summary>
        /// The style holds the fitted size; original is the size the caller asked for.
        /// </summary>
        public static void Record(Rect rect, GUIContent content, GUIStyle style, int original, string file, int line)
        {
            if (!Debug.isDebugBuild) return;
            bool fits = style.CalcHeight(content, rect.width) <= rect.height + .1f
                && (style.wordWrap || style.CalcSize(content).x <= rect.width + .1f);
            if (fits || !reported.Add(file + ":" + line)) return;
            Debug.LogWarning("UI text overflows at " + file + ":" + line + " (size " + style.fontSize + ", asked "
                + original + "): " + content.text);
        }
    }
}
