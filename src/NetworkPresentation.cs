/*
 * Copies the training session's extra position smoothing onto a body's NetworkTransform, and does
 * nothing when either that component or a TrainingSession in the scene is absent.
 */
using Unity.Netcode.Components;
using UnityEngine;

namespace LabScavs
{
    public static class NetworkPresentation
    {
        public static void Configure(Component body)
        {
            NetworkTransform authority = body.GetComponent<NetworkTransform>();
            var session = Object.FindFirstObjectByType<TrainingSession>();
            if (authority != null && session != null)
            { authority.PositionLerpSmoothing = session.Combat.networkPositionExtraSmoothing; }
        }
    }
}
