using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// The held weapon model for a weapon kind, attached to a hand or body root.
    /// </summary>
    public static class WeaponVisuals
    {
        /// <summary>
        /// Unarmed holds nothing and gives null. A sword is the world-art sword box, sized from
        /// the art tuning's sword length; every other kind is its approved ordinary weapon art.
        /// The layer is applied to the whole model.
        /// </summary>
        public static GameObject Create(Transform parent, WeaponKind kind, int layer = 0)
        {
            if (kind == WeaponKind.Unarmed) return null;
            if (kind == WeaponKind.Sword)
            {
                float length = ArtTuning.Current.swordLength;
                return WorldArt.Model("Sword", parent, Vector3.zero, new Vector3(length * .25f, length, length * .14f), 0, layer);
            }
            return OrdinaryWeaponArt.Create(parent, kind, layer);
        }
    }
}
