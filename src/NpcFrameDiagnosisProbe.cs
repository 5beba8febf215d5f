/*
 * Both methods have empty bodies, so recording a move or restarting capture does nothing.
 */
using UnityEngine;

namespace LabScavs {
    public static class NpcFrameDiagnosisProbe {
        public static void RecordMove(NetworkGoblin npc, Vector3 destination, Vector3 requested,
            Vector3 crowd, Vector3 before, Vector3 after, string outcome) { }
        public static void RestartForUserCapture() { }
    }
}
