using System.Text.RegularExpressions;

namespace LabScavs
{
    public sealed partial class CharacterAppearance
    {
        /// <summary>
        /// A palette swatch: six hex digits, either case, without '#'.
        /// </summary>
        private static bool Hex(string value) => value != null && Regex.IsMatch(value, "^[0-9A-Fa-f]{6}$");
    }
}
