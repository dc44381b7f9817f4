using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Valrerex.Tests
{
    public class GuiTests
    {
        static void Press(EventType type, Vector2 at) =>
            GUIFrame.Queue(new Event { type = type, mousePosition = at, button = 0 });

        static void Type(string text)
        {
            foreach (char c in text) GUIFrame.Queue(new Event { type = EventType.KeyDown, character = c });
        }

        static GUIRecord Drawn(string kind) => GUIFrame.LastFrame.Single(r => r.kind == kind);

        [Fact]
        public void ClickAtButtonCentreFiresOnceUnderScaledMatrixInsideGroup()
        {
            GUIFrame.Reset();
            int clicks = 0;
            Action draw = () =>
            {
                GUI.matrix = Matrix4x4.Scale(new Vector3(2, 2, 1));
                GUI.BeginGroup(new Rect(100, 50, 300, 200));
                if (GUI.Button(new Rect(20, 10, 80, 30), new GUIContent("Go"), GUIStyle.none)) clicks++;
                GUI.EndGroup();
            };
            GUIFrame.Run(draw);
            var button = Drawn("button");
            Assert.Equal(new Rect(240, 120, 160, 60), button.rect);

            Press(EventType.MouseDown, button.rect.center);
            Assert.True(Input.GetMouseButtonDown(0));
            Assert.Equal(new Vector3(320, 720 - 150, 0), Input.mousePosition);
            GUIFrame.Run(draw);
            Assert.False(Input.GetMouseButtonDown(0));
            Press(EventType.MouseUp, button.rect.center);
            GUIFrame.Run(draw);
            GUIFrame.Run(draw);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void ReleaseOutsideOrDisabledGuiGivesNoClick()
        {
            GUIFrame.Reset();
            int clicks = 0;
            bool on = true;
            Action draw = () =>
            {
                GUI.enabled = on;
                if (GUI.Button(new Rect(10, 10, 100, 40), GUIContent.none, GUIStyle.none)) clicks++;
            };
            Press(EventType.MouseDown, new Vector2(50, 30));
            Press(EventType.MouseUp, new Vector2(300, 300));
            GUIFrame.Run(draw);
            on = false;
            Press(EventType.MouseDown, new Vector2(50, 30));
            Press(EventType.MouseUp, new Vector2(50, 30));
            GUIFrame.Run(draw);
            Assert.Equal(0, clicks);
            Assert.False(Drawn("button").enabled);
        }

        [Fact]
        public void TypingIntoFocusedTextFieldChangesItsText()
        {
            GUIFrame.Reset();
            string text = "ab";
            Action draw = () => text = GUI.TextField(new Rect(10, 10, 200, 24), text, 5, GUI.skin.textField);
            Press(EventType.MouseDown, new Vector2(180, 20));
            Press(EventType.MouseUp, new Vector2(180, 20));
            GUIFrame.Run(draw);
            Type("cde");
            GUIFrame.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace });
            Type("xy");
            GUIFrame.Run(draw);
            // Five characters at most: "abcd" then "x"; "y" finds the field full.
            Assert.Equal("abcdx", text);
            Assert.Equal("focused", Drawn("textfield").state);
        }

        [Fact]
        public void FocusByNameSelectsTheFieldSoTypingReplacesIt()
        {
            GUIFrame.Reset();
            string first = "one", second = "two";
            Action draw = () =>
            {
                GUI.SetNextControlName("first");
                first = GUI.TextField(new Rect(0, 0, 100, 20), first, 20, GUIStyle.none);
                GUI.SetNextControlName("second");
                second = GUI.TextField(new Rect(0, 30, 100, 20), second, 20, GUIStyle.none);
            };
            GUIFrame.Run(draw);
            GUIFrame.Run(() => { draw(); GUI.FocusControl("second"); });
            Type("z");
            string focused = null;
            GUIFrame.Run(() => { focused = GUI.GetNameOfFocusedControl(); draw(); });
            Assert.Equal("second", focused);
            Assert.Equal(("one", "z"), (first, second));
        }

        [Fact]
        public void ScrollViewShiftsContentAndHidesWhatIsScrolledAway()
        {
            GUIFrame.Reset();
            int clicks = 0;
            var scroll = new Vector2(0, 100);
            Action draw = () =>
            {
                scroll = GUI.BeginScrollView(new Rect(50, 50, 200, 100), scroll, new Rect(0, 0, 180, 400));
                GUI.Label(new Rect(0, 0, 180, 20), "top", GUIStyle.none);
                if (GUI.Button(new Rect(0, 120, 180, 20), new GUIContent("middle"), GUIStyle.none)) clicks++;
                GUI.EndScrollView();
            };
            GUIFrame.Run(draw);
            Assert.DoesNotContain(GUIFrame.LastFrame, r => r.text == "top");
            var button = Drawn("button");
            Assert.Equal(new Rect(50, 70, 180, 20), button.rect);
            // Over the scrolled-away label: outside the view, so nothing there is hit.
            Press(EventType.MouseDown, new Vector2(60, 40));
            Press(EventType.MouseUp, new Vector2(60, 40));
            Press(EventType.MouseDown, button.rect.center);
            Press(EventType.MouseUp, button.rect.center);
            GUIFrame.Run(draw);
            Assert.Equal(1, clicks);
        }

        sealed class Panel : MonoBehaviour
        {
            internal int depth, clicks;

            void OnGUI()
            {
                GUI.depth = depth;
                if (GUI.Button(new Rect(0, 0, 100, 100), GUIContent.none, GUIStyle.none)) clicks++;
            }
        }

        [Fact]
        public void TheScriptWithLowerGuiDepthTakesTheClickOnOverlappingButtons()
        {
            EngineLoop.Reset();
            var under = new GameObject("under").AddComponent<Panel>();
            var over = new GameObject("over").AddComponent<Panel>();
            over.depth = -1;
            EngineLoop.Frame(.02f);
            Press(EventType.MouseDown, new Vector2(50, 50));
            EngineLoop.Frame(.02f);
            Press(EventType.MouseUp, new Vector2(50, 50));
            EngineLoop.Frame(.02f);
            Assert.Equal((0, 1), (under.clicks, over.clicks));
        }

        [Fact]
        public void HostClicksTheControlUnderALabelAndPrintsTheScreen()
        {
            GUIFrame.Reset();
            int clicks = 0;
            Action draw = () =>
            {
                var r = new Rect(500, 300, 200, 50);
                GUI.Label(r, "Done", GUIStyle.none);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) clicks++;
            };
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                GUIFrame.Run(draw);
                Player.Commands.Enqueue("click done");
                Player.Commands.Enqueue("click Nowhere");
                Player.Commands.Enqueue("screen");
                for (int frame = 0; frame < 4; frame++) { Player.Commands.Pump(); GUIFrame.Run(draw); }
            }
            finally { Console.SetOut(console); }
            Assert.Equal(1, clicks);
            Assert.Equal(new[] { "error: no control shows \"Nowhere\"", "label \"Done\" 500,300 200x50", "button \"\" 500,300 200x50" },
                output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
        }
    }
}
