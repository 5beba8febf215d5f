// Stand-in for the engine: Netcode's NetworkTransform. In one world the transform itself is the state, so a
// teleport just sets it; smoothing is kept and does nothing.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool PositionLerpSmoothing = true;

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }
}
