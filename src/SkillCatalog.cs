using System.Linq;

namespace LabScavs
{
    public sealed partial class SkillCatalog
    {
        /// <summary>
        /// A one-line text field: not blank and free of every control character, line breaks and
        /// tabs included.
        /// </summary>
        private static bool Text(string value) => !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);
    }
}
