// Stand-in of Unity's IMGUI event pass (placeholder until the GUI stand-in lands): Run calls OnGUI once per frame.
using System;

namespace UnityEngine
{
    public static class GUIFrame
    {
        public static void Run(Action invokeOnGUI) { invokeOnGUI(); }
    }
}
