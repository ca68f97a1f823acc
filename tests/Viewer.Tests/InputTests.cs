/*
 * Tests input dispatch using hand-made helpers. FrameInput implements IReusableData over a set of
 * held keys and logs every key a consumer asks to take. Panel records the order in which consumers
 * are called, and AreaAction logs which hotkey action ran. The tests check three things.
 * ConsumersQueueAll skips inactive consumers and moves the last interacted one to the front.
 * HotkeysController runs only the highest-priority queued action for a key and consumes that key.
 * Strategy fires only the first of two Return hotkeys when KeypadEnter is down.
 */
using System;
using System.Collections.Generic;
using input2;
using ui.common;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    public class InputTests
    {
        /// <summary>Input of one frame: the keys down, and the keys consumers took.</summary>
        private sealed class FrameInput : IReusableData
        {
            /// <summary>
            /// Keys held this frame; consuming a key removes it, so later readers of the same frame
            /// see it up.
            /// </summary>
            public readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
            public readonly List<KeyCode> consumed = new List<KeyCode>();
            public bool anyKeyDown { get { return down.Count > 0; } }
            public float deltaTime { get { return 0.03f; } }
            public bool IsKeyDown(KeyCode key) { return down.Contains(key); }
            public bool IsKeyPressed(KeyCode key) { return down.Contains(key); }
            /// <summary>
            /// Logs each key asked for, even one not held, and returns whether it was held.
            /// </summary>
            public bool ConsumeKeyDown(KeyCode key) { consumed.Add(key); return down.Remove(key); }
            /// <summary>
            /// Reports the key as down only if it was held before removal, so a second consume of
            /// the same key sees it up.
            /// </summary>
            public KeyPress ConsumeKey(KeyCode key) { bool was = down.Remove(key); consumed.Add(key); return new KeyPress(was, was, false); }
            public bool ConsumeKey(KeyCode key, out KeyPress value) { value = ConsumeKey(key); return value.isDown; }
            public KeyPress GetKeyData(KeyCode key) { bool d = down.Contains(key); return new KeyPress(d, d, false); }
            public bool anyInputFocused { get { return false; } }
            public int pressedKeysCount { get { return down.Count; } }
            public bool AnyShiftPressed() { return false; }
            public bool AnyCtrlPressed() { return false; }
            public bool AnyAltPressed() { return false; }
            public KeyPress ConsumeBrowserBack() { return new KeyPress(); }
            public KeyPress ConsumeBrowserForward() { return new KeyPress(); }
            public KeyPress ConsumeXBoxUp() { return new KeyPress(); }
            public KeyPress ConsumeXBoxDown() { return new KeyPress(); }
            public KeyPress ConsumeVRUp() { return new KeyPress(); }
            public KeyPress ConsumeVRDown() { return new KeyPress(); }
            public void ConsumeAllData() { down.Clear(); }
        }

        private sealed class Panel : IInteractableConsumer
        {
            private readonly string name;
            private readonly List<string> order;
            public bool active = true;
            public Panel(string name, List<string> order) { this.name = name; this.order = order; }
            public bool IsActive { get { return active; } }
            public event Action OnInteracted;
            /// <summary>
            /// Raises OnInteracted directly, so a subscriber is needed; with none the event is null
            /// and the call throws. The reordering in the queue test depends on the queue hearing
            /// it.
            /// </summary>
            public void Interact() { OnInteracted(); }
            /// <summary>
            /// Appends the panel's name, so the shared list holds the call order across all frames.
            /// </summary>
            public void Consume(IReusableData inputData) { order.Add(name); }
            public void Fill(Input2Log log) { log.Add(name); }
        }

        [Fact]
        public void QueueGivesInputToActiveConsumersAndPutsTheLastInteractedFirst()
        {
            var order = new List<string>();
            var tree = new Panel("tree", order);
            var issues = new Panel("issues", order);
            // Inactive, so the queue must never call it and its name never appears.
            var toolbar = new Panel("toolbar", order) { active = false };
            var queue = new ConsumersQueueAll("Scene", true);
            queue.Register(tree);
            queue.Register(issues);
            queue.Register(toolbar);

            queue.Consume(new FrameInput());
            issues.Interact();
            queue.Consume(new FrameInput());

            // First frame: tree and issues in registration order. After issues interacts, the
            // second frame starts with issues and then tree.
            Assert.Equal(new[] { "tree", "issues", "issues", "tree" }, order);
        }

        private sealed class AreaAction : IHotKeyAction
        {
            private readonly List<string> log;
            private readonly string name;
            /// <summary>
            /// Priority is fixed at construction; the assertion below expects 5 to win over 1.
            /// </summary>
            public AreaAction(string name, int priority, List<string> log) { this.name = name; Priority = priority; this.log = log; }
            public KeyCode keyDown { get { return KeyCode.M; } }
            public int Priority { get; private set; }
            public void Invoke(EventWrapper e) { log.Add(name); }
        }

        [Fact]
        public void HotkeyRunsOnlyTheTopAreasActionAndConsumesTheKey()
        {
            var log = new List<string>();
            var input = new FrameInput();
            input.down.Add(KeyCode.M);
            var hotkeys = HotkeysController.Instance;
            hotkeys.QueueAction(new AreaAction("map under", 1, log), new EventWrapper(new Event { type = EventType.KeyDown, keyCode = KeyCode.M }));
            hotkeys.QueueAction(new AreaAction("ruler on top", 5, log), new EventWrapper(new Event { type = EventType.KeyDown, keyCode = KeyCode.M }));

            // The second Consume must run nothing: the queued action has been used and the first
            // call removed M from the held keys.
            hotkeys.Consume(input);
            hotkeys.Consume(input);

            Assert.Equal(new[] { "ruler on top" }, log);
            Assert.Contains(KeyCode.M, input.consumed);
            Assert.False(input.IsKeyDown(KeyCode.M));
        }

        [Fact]
        public void KeypadEnterFiresOnlyTheFirstReturnHotkey()
        {
            var log = new List<string>();
            var input = new FrameInput();
            input.down.Add(KeyCode.KeypadEnter);
            var options = HotkeyOptions.PartialMatch_NotBlocker_Letter;

            Strategy.Consume(input, new List<TriggerData>
            {
                new TriggerData("apply", () => log.Add("apply"), new HotKeyConfig(KeyCode.Return, options)),
                new TriggerData("open", () => log.Add("open"), new HotKeyConfig(KeyCode.Return, options)),
            });

            // Only KeypadEnter is held, yet a Return trigger fires, and only the first in list
            // order.
            Assert.Equal(new[] { "apply" }, log);
        }
    }
}
