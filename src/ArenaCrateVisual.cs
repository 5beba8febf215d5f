using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// Shows a crate's damage. Stage counts the hits taken, from 0 (whole) up to the rules'
    /// crateHits (broken). With a graphics device the crate wears the kit model of its stage,
    /// "Crate" + Stage, in place of its plain box; without one, or when the kit lacks that model,
    /// the box stays.
    /// </summary>
    public sealed class ArenaCrateVisual : MonoBehaviour
    {
        GameObject model;
        public int Stage { get; private set; } = -1;
        public string ModelId { get; private set; }

        public void Show(int remaining)
        {
            int stage = Mathf.Clamp(ArenaRules.Current.crateHits - remaining, 0, ArenaRules.Current.crateHits);
            if (stage == Stage) return;
            Stage = stage;
            ModelId = "Crate" + stage;
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            if (model != null) Destroy(model);
            // The crate's transform carries its size, so a unit model whose base sits at the
            // bottom of the box fills the cell.
            model = ArenaKitArt.Model(ModelId, transform, Vector3.down * .5f, Vector3.one, 0f);
            GetComponent<Renderer>().enabled = model == null;
        }
    }
}
