// Stand-in for the engine: IMGUI utilities. Control ids are handed out in call order within each event of
// the GUI pass, so a control gets the same id in every event of a frame while the drawing stays the same.
// hotControl is the control the mouse went down on; keyboardControl the text field that has the focus.
namespace UnityEngine
{
    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2,
    }

    public static class GUIUtility
    {
        internal static int s_NextId;

        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        // The process's clipboard.
        public static string systemCopyBuffer { get; set; } = "";

        public static int GetControlID(FocusType focus) => ++s_NextId;

        // Rotates what is drawn next around a point given in the current GUI coordinates.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = (Vector3)(GuiState.Offset + pivotPoint);
            GUI.matrix = GUI.matrix * Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivot);
        }
    }

    // The internal clip stack, reached by reflection: a parent clip with an input transform shifts where
    // the pointer reads inside it. Only the input transform is honoured.
    internal static class GUIClip
    {
        internal static void Internal_PushParentClip(Matrix4x4 renderTransform, Matrix4x4 inputTransform, Rect clipRect)
        {
            GuiState.PushInput(inputTransform);
        }

        internal static void Internal_PopParentClip()
        {
            GuiState.PopInput();
        }

        public static Vector2 GetAbsoluteMousePosition()
        {
            return Event.current == null ? Vector2.zero : GuiState.InputPoint(Event.current.m_Screen);
        }
    }
}
