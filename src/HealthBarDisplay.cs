/*
 * Converts health and shield into bar fractions and paints the bar. Draw fills the background,
 * then the health segment from the left, then the shield segment right after it.
 */
using System;
using UnityEngine;

namespace LabScavs {
    public static class HealthBarDisplay {
        public static Vector2 Fractions(float health, float maxHealth, float shield) {
            // A non-positive, NaN or infinite max health, or NaN health, gives an empty bar.
            if (!(maxHealth > 0) || float.IsInfinity(maxHealth) || float.IsNaN(health)) return Vector2.zero;
            health = Mathf.Clamp(health, 0, maxHealth);
            if (health <= 0) return Vector2.zero;
            if (float.IsNaN(shield) || float.IsInfinity(shield)) shield = 0;
            shield = Mathf.Max(0, shield);
            // The scale grows when health plus shield exceeds max health, so both fit. Example:
            // health 80, shield 40 and max 100 give scale 120 and fractions 0.667 and 0.333.
            // Health 50 and shield 20 give 0.5 and 0.2.
            double scale = Math.Max(maxHealth, health + (double)shield);
            return new((float)(health / scale), (float)(shield / scale));
        }

        public static void Draw(Rect rect, float health, float maxHealth, float shield,
            Color healthColor, Color backgroundColor) {
            var original = GUI.color;
            GUI.color = backgroundColor;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Leaves a 1-pixel background border, with sizes clamped so a tiny rect does not give
            // negative widths.
            var inner = new Rect(rect.x + 1, rect.y + 1,
                Mathf.Max(0, rect.width - 2), Mathf.Max(0, rect.height - 2));
            var fractions = Fractions(health, maxHealth, shield);
            float healthWidth = inner.width * fractions.x;
            // The shield width is capped to the space left after health, so it never runs past the
            // inner edge.
            float shieldWidth = Mathf.Min(inner.width - healthWidth, inner.width * fractions.y);
            GUI.color = healthColor;
            if (healthWidth > 0)
                GUI.DrawTexture(new Rect(inner.x, inner.y, healthWidth, inner.height), Texture2D.whiteTexture);
            GUI.color = UiTuning.Current.ShieldBarColor;
            if (shieldWidth > 0)
                GUI.DrawTexture(new Rect(inner.x + healthWidth, inner.y, shieldWidth, inner.height),
                    Texture2D.whiteTexture);
            GUI.color = original;
        }
    }
}
