// Stand-in for the engine: the points where the frame loop hands over to the other parts of the stand-in
// (Input System, IMGUI, Netcode). Each part sets its hook from a module initializer in its own folder.
using System;

namespace UnityEngine
{
    public static class EngineHooks
    {
        // Parts add with +=. Called at the start of every frame, before the fixed steps: devices roll their per-frame state.
        public static Action BeforeFrame;
        // Called once a frame in a player (not with -batchmode) with an action that runs every active OnGUI once;
        // IMGUI calls it once per event of the frame. When unset, the loop runs the OnGUI methods once.
        public static Action<Action> GuiPass;
        // Called at the end of every frame, after LateUpdate, end-of-frame waits and the destroy flush.
        public static Action AfterFrame;
        // Called by EngineLoop.Reset (tests) after every object is destroyed: parts clear their own statics.
        public static Action Reset;
    }
}
