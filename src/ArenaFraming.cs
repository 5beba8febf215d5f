using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// The camera's fixed framing of the arena.
    /// </summary>
    public static class ArenaFraming
    {
        public static void Apply(Camera camera, Vector3 origin, PrototypeTuning movement)
        {
            camera.transform.position = origin + movement.cameraPosition;
            camera.transform.LookAt(origin);
            // Half the view height in world units. It has effect only on an orthographic camera.
            camera.orthographicSize = movement.cameraSize;
        }
    }
}
