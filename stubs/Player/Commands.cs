// Stand-in of the player's mouse and keyboard: typed commands on standard input become clicks, keys and text for the game's screens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Lines from standard input, read on a background thread into a concurrent queue, become GUI
    /// events that Pump hands out once per frame. A command that produces input returns true, so
    /// the remaining lines wait for a later frame. A click's mouse-up waits in its own queue and
    /// goes out on the next Pump. Wait holds every command until a stopwatch passes the given time.
    /// Screen and click-by-text read the controls recorded in the last drawn frame. In batch mode
    /// nothing is read from standard input, but Enqueue still accepts lines.
    /// </summary>
    public static class Commands
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        /// Second halves of commands (a click's release), one a frame.
        static readonly Queue<Action> later = new Queue<Action>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static TimeSpan resumeAt;
        static Thread reader;

        /// Starts reading standard input on a background thread, unless in batch mode.
        public static void Start()
        {
            if (Application.isBatchMode || reader != null) return;
            reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Enqueue(line);
            }) { IsBackground = true, Name = "Commands" };
            reader.Start();
        }

        /// A typed line, carried out by a later Pump.
        public static void Enqueue(string line) => lines.Enqueue(line);

        /// Once a frame: carries out queued commands. A command that gives input ends the frame's share, so the
        /// next command sees what the input did.
        public static void Pump()
        {
            if (clock.Elapsed < resumeAt) return;
            if (later.Count > 0) { later.Dequeue()(); return; }
            while (lines.TryDequeue(out var line))
                if (Execute(line.TrimStart().TrimEnd('\r', '\n'))) return;
        }

        /// Carries out one command; true when the frame should go on before the next.
        static bool Execute(string line)
        {
            if (line.Length == 0) return false;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "screen":
                    var frame = GUIFrame.LastFrame;
                    if (frame.Count == 0) Say("(nothing drawn)");
                    foreach (var item in frame) Console.Out.WriteLine(item);
                    Console.Out.Flush();
                    return false;
                case "click":
                case "rclick":
                    int button = verb == "click" ? 0 : 1;
                    if (TryPoint(rest, out float x, out float y)) return Click(x, y, button);
                    if (verb == "rclick" || rest.Length == 0) return Fail("usage: " + verb + " X Y" + (verb == "click" ? " | click TEXT" : ""));
                    var target = Find(rest);
                    if (target == null) return Fail("no control shows \"" + rest + "\"");
                    return Click(target.rect.x + target.rect.width / 2, target.rect.y + target.rect.height / 2, button);
                case "key":
                    if (!Enum.TryParse(rest, true, out KeyCode key) || rest.Length == 0 || char.IsDigit(rest[0]))
                        return Fail("no key named \"" + rest + "\"");
                    GUIFrame.Queue(new Event { type = EventType.KeyDown, keyCode = key, character = CharacterOf(key) });
                    GUIFrame.Queue(new Event { type = EventType.KeyUp, keyCode = key });
                    return true;
                case "type":
                    // The text after "type " as typed, spaces included.
                    foreach (char c in line.Substring(Math.Min(line.Length, 5)))
                        GUIFrame.Queue(new Event { type = EventType.KeyDown, character = c });
                    return true;
                case "wait":
                    if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0)
                        return Fail("usage: wait SECONDS");
                    resumeAt = clock.Elapsed + TimeSpan.FromSeconds(seconds);
                    return true;
                case "quit":
                    Application.Quit();
                    return true;
            }
            return Fail("unknown command \"" + verb + "\" (screen, click, rclick, key, type, wait, quit)");
        }

        static bool Click(float x, float y, int button)
        {
            var at = new Vector2(x, y);
            GUIFrame.Queue(new Event { type = EventType.MouseDown, mousePosition = at, button = button });
            later.Enqueue(() => GUIFrame.Queue(new Event { type = EventType.MouseUp, mousePosition = at, button = button }));
            return true;
        }

        /// The first enabled item of the last frame showing the text: controls before labels, labels before pictures.
        static GUIRecord Find(string text)
        {
            GUIRecord label = null, other = null;
            foreach (var item in GUIFrame.LastFrame)
            {
                if (!item.enabled || item.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (item.kind == "label") label ??= item;
                else if (item.kind == "texture") other ??= item;
                else return item;
            }
            return label ?? other;
        }

        static bool TryPoint(string text, out float x, out float y)
        {
            x = y = 0;
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        }

        /// The character a key types (lower case, no modifier held), or none.
        static char CharacterOf(KeyCode key)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z) return (char)key;
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (char)key;
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return (char)('0' + (key - KeyCode.Keypad0));
            switch (key)
            {
                case KeyCode.Space: case KeyCode.Quote: case KeyCode.Comma: case KeyCode.Minus: case KeyCode.Period:
                case KeyCode.Slash: case KeyCode.Semicolon: case KeyCode.Equals: case KeyCode.LeftBracket:
                case KeyCode.Backslash: case KeyCode.RightBracket: case KeyCode.BackQuote:
                    return (char)key;
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Tab: return '\t';
                case KeyCode.KeypadPeriod: return '.';
                case KeyCode.KeypadDivide: return '/';
                case KeyCode.KeypadMultiply: return '*';
                case KeyCode.KeypadMinus: return '-';
                case KeyCode.KeypadPlus: return '+';
            }
            return '\0';
        }

        static bool Fail(string message)
        {
            Say("error: " + message);
            return false;
        }

        static void Say(string message)
        {
            Console.Out.WriteLine(message);
            Console.Out.Flush();
        }
    }
}
