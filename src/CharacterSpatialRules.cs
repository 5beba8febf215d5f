/*
 * Resolves a character's model definition from its appearance, falling back to the catalog's
 * default model when the appearance is null or its model id is unknown. It then derives size
 * values from that model's length scale and the character's collider.
 */
using System.Linq;
using UnityEngine;
namespace LabScavs
{
    public static class CharacterSpatialRules
    {
        public static CharacterModelDefinition Model(CharacterAppearance appearance) { return CharacterModelCatalog.Current.Find(appearance?.model) ?? CharacterModelCatalog.Current.Find(CharacterModelCatalog.Current.defaultModel); }
        public static float LengthScale(CharacterAppearance appearance) { return Model(appearance).lengthScale; }
        public static float LengthScale(RoomMember member) { return LengthScale(member?.Character?.appearance); }
        public static float ReferenceBodyRadius(RoomMember member)
        {
            if (member == null) return 0;
            CharacterController controller = member.GetComponent<CharacterController>();
            if (controller == null) return 0;
            float scale = Mathf.Max(Mathf.Abs(controller.transform.lossyScale.x), Mathf.Abs(controller.transform.lossyScale.z));
            // Divides the collider's world radius by the model's length scale. The scale is the
            // larger of |x| and |z|, so radius 0.5 at scale 2 on a model with length 1.25 gives
            // 0.8.
            return controller.radius * scale / LengthScale(member);
        }
    }
}
