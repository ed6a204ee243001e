/*
 * Runs MidiProcessorUI end to end in xUnit facts. Each fact builds a UI with input and output
 * open, writes MIDI lines to the input, and checks the hex lines that reach the output device or
 * the plug-in's state. Lists, assignments, triggers and filters are set straight on the UI's
 * fields before any input is written. Checks on effects that arrive later go through Until, and
 * checks that nothing came out run Pump first.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MidiProcessor
{
    public class EngineTests : UiTest
    {
        /// <summary>
        /// Every fact starts here, and the Pump(50) after opening both sides lets them settle
        /// before a fact writes any input.
        /// </summary>
        private MidiProcessorUI Connected()
        {
            MidiProcessorUI ui = Start();
            OpenInput(ui);
            OpenOutput(ui);
            Pump(50);
            return ui;
        }

        /// <summary>
        /// Channel holds the whole status byte, so this is a note-on on the first channel with
        /// velocity 1; Note(62) goes out as "90 3E 01".
        /// </summary>
        private static MessageItem Note(byte key)
        {
            return new MessageItem { Name = "Note " + key, Channel = 0x90, Param1 = key, Param2 = 1 };
        }

        [Fact]
        public void LearnHandsTheMessageToTheDialogAndStopsIt()
        {
            MidiProcessorUI ui = Connected();
            WhenShown<Controller>(d =>
            {
                ((System.Windows.Forms.Button)d.Controls.Cast<System.Windows.Forms.Control>().First(c => c.Text == "Learn")).PerformClick();
                Input("B1 07 40");
                // Learn takes the next incoming message into the dialog, so B1 07 40 has to show
                // as 0x40 in Data 2 before the dialog is accepted.
                Until(() => ((System.Windows.Forms.NumericUpDown)d.Fields["Data 2"]).Value == 0x40);
                Accept(d);
            });
            // The item that Add creates must carry the learned bytes B1, 07, 40.
            new Type(ui).Add(MessageTypes.Note);
            MessageItem mi = Assert.Single(ui.mList);
            Assert.Equal(new byte[] { 0xB1, 7, 0x40 }, new[] { mi.Channel, mi.Param1, mi.Param2 });
            // Output is still empty after Pump(100), so the message used for learning was not
            // passed through.
            Pump(100);
            Assert.Empty(Output());
        }

        [Fact]
        public void AssignedControllerSendsTheMessageOfItsNumber()
        {
            MidiProcessorUI ui = Connected();
            // Controller 20 is 0x14 in the input, and its value 02 picks the third item, Note(62),
            // which goes out as 90 3E 01 and leaves CurrentMessage at 2.
            ui.mList.AddRange(new[] { Note(60), Note(61), Note(62) });
            ui.MessageNoStatus = 0xB0;
            ui.MessageNoController = 20;
            Input("B0 14 02");
            Assert.True(Until(() => Output().Length == 1));
            Assert.Equal("90 3E 01", Output()[0]);
            Assert.Equal(2, ui.CurrentMessage);
        }

        [Fact]
        public void ClearEventsAssignmentDropsWhatIsQueued()
        {
            MidiProcessorUI ui = Connected();
            ui.mList.AddRange(new[] { new MessageItem { Type = (int)MessageTypes.Wait, WaitTime = 300 }, Note(60) });
            ui.ClearEventsStatus = 0x90;
            ui.ClearEventsController = 1;
            // A wait of 300 is queued ahead of Note(60). The input 90 01 01 matches status 0x90
            // and controller 1, so the queue count mec drops to 0, and after Pump(400), which is
            // past the wait, nothing has come out.
            ui.SendAll();
            Input("90 01 01");
            Assert.True(Until(() => ui._plugin._audioProcessor.mec == 0));
            Pump(400);
            Assert.Empty(Output());
            // A wait that has begun is cleared too: the next message does not wait for it.
            ui.mList[0].WaitTime = 5000;
            ui.SendAll();
            Input("90 01 01");
            Assert.True(Until(() => ui._plugin._audioProcessor.mec == 0));
            // Once the 5000 wait is cleared, item 1 alone must come out within the 2000 given to
            // Until.
            ui.SendMessage(1);
            Assert.True(Until(() => Output().Length == 1, 2000));
        }

        [Fact]
        public void TriggerQueuesItsMessagesAndFilterSwallowsTheInput()
        {
            MidiProcessorUI ui = Connected();
            // With ControllerType 2, 60 and 64, key 0x3C (60) fires the trigger and 0x30 (48) does
            // not. Both inputs still pass through, and the trigger adds Note(72), which goes out
            // as 90 48 01.
            TriggerItem trigger = new TriggerItem { Channel = { 0 }, Status = { 0x90 }, ControllerType = 2, ControllerV1 = 60, ControllerV2 = 64 };
            trigger.mitem.Add(Note(72));
            ui.TriggersList.Add(trigger);
            Input("90 3C 64");
            Input("90 30 64");
            Assert.True(Until(() => Output().Length == 3));
            // Output is sorted before the comparison, so the test does not depend on the order in
            // which the three lines arrive.
            Assert.Equal(new[] { "90 30 64", "90 3C 64", "90 48 01" }, Output().OrderBy(l => l));
            // With Filter on, key 0x3D (61) still fires the trigger but is itself swallowed, so
            // the fourth line is the trigger's note and not the input.
            trigger.Filter = true;
            Input("90 3D 64");
            Assert.True(Until(() => Output().Length == 4));
            Pump(100);
            Assert.Equal("90 48 01", Output()[3]);
        }

        [Fact]
        public void TransformationRewritesWhileActiveAndNotAfterItsCancel()
        {
            MidiProcessorUI ui = Connected();
            // While this transformation is active, the settings below must turn B0 01 22 into B0
            // 07 10.
            AddMessage(ui, MessageTypes.Transform, "Name", "CC1 to CC7", "Channels", new[] { 0 }, "Kinds", new[] { 3 },
                "In: data 1", 1, "In: data 1 from", 1, "Kind", 3, "Out: data 1", 1, "Out: data 1 from", 7, "Out: data 2", 2, "Out: data 2 to", 63);
            MessageItem transform = ui.mList[0];
            AddMessage(ui, MessageTypes.CancelTransform, "Transformations", new[] { 0 });
            // OK refused with no channel, then Cancel, leaves the transformation as it was.
            WhenShown<Transform>(d =>
            {
                ((System.Windows.Forms.CheckedListBox)d.Fields["Channels"]).SetItemChecked(0, false);
                d.AcceptButton.PerformClick();
                d.CancelButton.PerformClick();
            });
            DoubleClick(ui, 0);
            Assert.Equal(new[] { 0 }, transform.Trans1.Channel);
            // Sending item 0 makes the transformation active, and its row shows the " [R]" suffix.
            ui.SendMessage(0);
            Assert.True(Until(() => ui._plugin._midiProcessor.Transformations.Contains(transform)));
            Assert.True(Until(() => ui.listView.Items[0].Text.EndsWith(" [R]")));
            Input("B0 01 22");
            Assert.True(Until(() => Output().Length == 1));
            Assert.Equal("B0 07 10", Output()[0]);
            // Item 1 cancels it, so the same input then passes unchanged and the row loses its
            // suffix.
            ui.SendMessage(1);
            Assert.True(Until(() => !ui._plugin._midiProcessor.Transformations.Contains(transform)));
            Input("B0 01 22");
            Assert.True(Until(() => Output().Length == 2));
            Assert.Equal("B0 01 22", Output()[1]);
            Assert.True(Until(() => ui.listView.Items[0].Text == "CC1 to CC7"));
        }

        [Fact]
        public void ChanneliserSendsOnEveryCheckedChannelAndFilterKeepsOthersOut()
        {
            MidiProcessorUI ui = Connected();
            // After entries 2 and 3 are clicked, 90 3C 64 goes out on 91 and 92 and not on its own
            // channel.
            Click(ui.chListBox, 2);
            Click(ui.chListBox, 3);
            ui.Channeliser.Checked = true;
            Input("90 3C 64");
            Assert.True(Until(() => Output().Length == 2));
            Assert.Equal(new[] { "91 3C 64", "92 3C 64" }, Output());
            // With Filter on, input on 93 is dropped, and input on 92 goes out once unchanged, so
            // only one more line arrives.
            ui.Filter = true;
            Input("93 3C 64");
            Input("92 3C 65");
            Assert.True(Until(() => Output().Length == 3));
            Pump(100);
            Assert.Equal("92 3C 65", Output()[2]);
        }
    }
}
