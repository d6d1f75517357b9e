namespace Zalbevan.Tests.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Xunit;

    /// <summary>
    /// Rules the action-editor sessions and the running of actions rest on: the editor's events
    /// as the service raises them by name, keyboard-key values, and how turns of a dial are queued.
    /// </summary>
    public class ActionEditorAndQueueTests
    {
        private sealed class EditorCommand : ActionEditorCommand
        {
            public EditorCommand()
            {
                this.ActionEditor.AddControl(new ActionEditorTextbox("name", "Name"));
                this.ActionEditor.AddControl(new ActionEditorTextbox("greeting", "Greeting"));
                this.ActionEditor.ControlValueChanged += (sender, e) =>
                {
                    if (e.ControlName == "name")
                    {
                        e.ActionEditorState.SetValue("greeting", "Hello " + e.ActionEditorState.GetControlValue("name"));
                    }
                };
                this.ActionEditor.ListboxItemsRequested += (sender, e) => e.AddItem("one", "One", null);
            }
        }

        [Fact]
        public void EditorEventsRaisedByNameAnswerWithMessagesAndItems()
        {
            var editor = new EditorCommand().ActionEditor;
            var state = new ActionEditorState(new[] { new ActionEditorControlState { Name = "name", Value = "Ann" } });

            Assert.True(editor.TryInvokeBooleanMethodWithTimeout(nameof(ActionEditor.InvokeActionEditorControlValueChangedEvent), PluginAction.DefaultTimeout, state, "name"));
            Assert.True(state.TryGetPropertyValue("Messages", out List<ActionEditorMessage> messages));
            var message = Assert.Single(messages);
            Assert.Equal(("greeting", "value", "Hello Ann"), (message.ControlName, message.Type, message.Value));

            Assert.True(editor.TryInvokeMethodWithTimeout(nameof(ActionEditor.InvokeActionEditorListboxItemsRequestedEvent), PluginAction.DefaultTimeout, out ActionEditorListboxItemsRequestedEventArgs items, state, "list"));
            Assert.Equal("One", Assert.Single(items.Items).DisplayName);

            Assert.Throws<ArgumentException>(() => editor.AddControl(new ActionEditorTextbox("NAME", "Again")));
            Assert.False(editor.TryInvokeBooleanMethodWithTimeout("NoSuchEvent", PluginAction.DefaultTimeout, state));
        }

        [Fact]
        public void KeyboardKeyValuesAreReadBackAndRejectedWhenMalformed()
        {
            Assert.True(ActionEditorKeyboardKeyParameter.TryParse("", ActionEditorKeyboardKeyBehavior.Key, out var empty) && empty.IsEmpty);
            Assert.True(empty.SetVirtualKeyCode(VirtualKeyCode.C, 0));
            Assert.True(empty.SetModifierKey(ModifierKey.Shift, true, 0));
            Assert.False(empty.SetModifierKey(ModifierKey.Shift, true, 0));

            Assert.True(ActionEditorKeyboardKeyParameter.TryParse(empty.ToString(), ActionEditorKeyboardKeyBehavior.Key, out var read));
            Assert.Equal(new KeyboardKey(VirtualKeyCode.C, ModifierKey.Shift), read.KeyboardKey);

            Assert.False(ActionEditorKeyboardKeyParameter.TryParse("key:1:2", ActionEditorKeyboardKeyBehavior.Key, out _));
            Assert.False(ActionEditorKeyboardKeyParameter.TryParse(empty.ToString(), ActionEditorKeyboardKeyBehavior.KeyboardChar, out _));
            Assert.True(ActionEditorKeyboardKeyParameter.TryParse(new ActionEditorKeyboardKeyParameter('é').ToString(), ActionEditorKeyboardKeyBehavior.KeyboardChar, out var character));
            Assert.Equal('é', character.KeyboardChar);
        }

        [Fact]
        public void DialTurnsOfOneActionAddUpWhileTheyWait()
        {
            var processed = new List<(String, Int32)>();
            var gate = new ManualResetEventSlim(false);
            PluginAdjustmentQueue queue = null;
            queue = new PluginAdjustmentQueue("Test", () =>
            {
                gate.Wait();
                ActionString action = null;
                var diff = 0;
                while (queue.TryDequeue(ref action, ref diff))
                {
                    lock (processed)
                    {
                        processed.Add((action.ToString(), diff));
                    }
                }
            }, 10, 0);

            var volume = new ActionString("P", "volume");
            queue.EnqueueOrUpdate(volume, null, 2);
            queue.EnqueueOrUpdate(volume, null, 3);
            queue.EnqueueOrUpdate(new ActionString("P", "zoom"), null, 1);
            queue.EnqueueOrUpdate(new ActionString("P", "zoom"), null, -1);
            gate.Set();

            for (var i = 0; i < 100 && processed.Count == 0; i++)
            {
                Thread.Sleep(20);
            }

            Thread.Sleep(100);
            queue.Stop();
            Assert.Equal(new[] { ("P___volume", 5) }, processed);
        }
    }
}
