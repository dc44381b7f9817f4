// Stand-in of UnityEngine.GUIUtility: control ids, the hot and keyboard controls, per-control state, pivot transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GUIUtility
    {
        static readonly Dictionary<(Type, int), object> states = new Dictionary<(Type, int), object>();

        /// The control the mouse is pressed on (0: none).
        public static int hotControl { get; set; }
        /// The control that receives keys (0: none).
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        public static int GetControlID(FocusType focus) => GUIFrame.NextControlID();
        public static int GetControlID(FocusType focus, Rect position) => GUIFrame.NextControlID();
        public static int GetControlID(int hint, FocusType focusType, Rect rect) => GUIFrame.NextControlID();

        /// The state object of the given type kept for a control, made on first use.
        public static object GetStateObject(Type t, int controlID)
        {
            if (!states.TryGetValue((t, controlID), out var state))
                states[(t, controlID)] = state = Activator.CreateInstance(t, true);
            return state;
        }

        /// Scales what follows around a point given in the current coordinates; the point stays put on screen.
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            var mat = GUI.matrix;
            var p = GUIFrame.ToScreen(pivotPoint);
            var at = new Vector3(p.x, p.y, 0);
            GUI.matrix = Matrix4x4.Translate(at) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1))
                * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0)) * mat;
        }

        /// Rotates what follows by angle degrees (clockwise on screen) around a point in the current coordinates.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var mat = GUI.matrix;
            var p = GUIFrame.Unclip(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(new Vector3(p.x, p.y, 0)) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle))
                * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0)) * mat;
        }

        internal static void Reset()
        {
            states.Clear();
            hotControl = keyboardControl = 0;
        }
    }
}
