/*
 * Checks fades and group sends as the output sees them. Values pulls the value byte of each
 * controller 7 line on channel 1 from the output, so a fade can be checked for its shape. The
 * message processor's SpecialEvents list and the audio processor's ctr field are read directly to
 * see that a stopped fade leaves nothing running.
 */
using System;
using System.Linq;
using Xunit;

namespace MidiProcessor
{
    public class SpecialTests : UiTest
    {
        private int[] Values()
        {
            // Lines look like B0 07 64; the text from index 6 is the hex value, 64 here, which is
            // 100.
            return Output().Where(l => l.StartsWith("B0 07")).Select(l => Convert.ToInt32(l.Substring(6), 16)).ToArray();
        }

        [Fact]
        public void OneShotFadeRisesToItsEndAndStops()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            AddMessage(ui, MessageTypes.ContController, "Name", "Fade", "Controller", 7, "End value", 100, "Duration (samples)", 11025);
            ui.SendAll();
            // While running the item's name gets an [R] suffix; the test waits for it to appear
            // and go away again.
            Assert.True(Until(() => ui.listView.Items[0].Text == "Fade [R]"));
            Assert.True(Until(() => ui.listView.Items[0].Text == "Fade"));
            Pump(100);
            int[] values = Values();
            Assert.InRange(values.Length, 30, 50);
            // The values must never fall and must end at the end value 100.
            Assert.Equal(values.OrderBy(v => v), values);
            Assert.Equal(100, values.Last());
            Assert.Empty(ui._plugin._midiProcessor.SpecialEvents);
        }

        [Fact]
        public void CyclicTwoWayFadeRunsUntilAStopCountedOrByFootSwitch()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            AddMessage(ui, MessageTypes.ContController, "Controller", 7, "End value", 127, "Duration (samples)", 2560, "Two-way", true, "Cyclic", true);
            AddMessage(ui, MessageTypes.StopContController, "Fades", new[] { 0 });
            AddMessage(ui, MessageTypes.StopContController, "Fades", new[] { 0 }, "Foot-switch stop", true);
            foreach (int stop in new[] { 1, 2 })
            {
                ui.SendMessage(0);
                // Two zeros mean the two-way fade has come back down at least once; the values
                // after the peak must drop below 10.
                Assert.True(Until(() => Values().Count(v => v == 0) >= 2));
                int[] values = Values();
                int top = Array.IndexOf(values, values.Max());
                Assert.True(values.Max() > 120 && values.Skip(top).Min() < 10);
                // Pass 1 uses the plain stop, pass 2 the foot-switch stop; after each, no event
                // remains, ctr is 0 and no more lines arrive.
                ui.SendMessage(stop);
                Assert.True(Until(() => ui._plugin._midiProcessor.SpecialEvents.Count == 0));
                Assert.Equal(0, ui._plugin._audioProcessor.ctr);
                Pump(50);
                int sent = Output().Length;
                Pump(150);
                Assert.Equal(sent, Output().Length);
                // Truncates the output file while letting others keep it open, so the next pass
                // counts from an empty output.
                new System.IO.FileStream(System.IO.Path.Combine(folder, "Synth.out"), System.IO.FileMode.Truncate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete).Dispose();
            }
            // The foot-switch stop queued ahead of the fade drops it before it starts; the fade
            // sent next runs.
            lock (ui._plugin._midiProcessor.MessageEvents)
            {
                ui.SendMessage(0);
                ui.SendMessage(2);
            }
            Pump(100);
            // No fade values appear, yet a later send of the same fade runs again.
            Assert.Empty(Values());
            ui.SendMessage(0);
            Assert.True(Until(() => Values().Count(v => v == 0) >= 2));
        }

        [Fact]
        public void GroupSendAndGroupTriggerQueueTheGroupsMessages()
        {
            MidiProcessorUI ui = Start();
            OpenInput(ui);
            OpenOutput(ui);
            GroupItem group = new GroupItem { Name = "Pads" };
            group.TriggersList.Add(new TriggerItem { Channel = { 0 }, Status = { 0xB0 }, ControllerType = 1, ControllerV1 = 64, Filter = true });
            ui.groups.Add(group);
            ui.mList.Add(new MessageItem { Channel = 0x90, Param1 = 60, Groups = { group } });
            ui.mList.Add(new MessageItem { Channel = 0x90, Param1 = 61 });
            ui.mList.Add(new MessageItem { Channel = 0x90, Param1 = 62, Groups = { group } });
            ui.mList.Add(new MessageItem { Type = (int)MessageTypes.SendGroup, GroupNum = { 0 } });
            // Message 3 sends group 0: only the two messages in the group go out (60 and 62, 3C
            // and 3E), not 61.
            ui.SendMessage(3);
            Assert.True(Until(() => Output().Length == 2));
            Assert.Equal(new[] { "90 3C 00", "90 3E 00" }, Output());
            Pump(50);
            // Controller 64 (40 hex) matches the group's trigger and queues the same two notes;
            // the final check shows the controller line itself is not in the output.
            Input("B0 40 7F");
            Assert.True(Until(() => Output().Length == 4));
            Pump(100);
            Assert.Equal(new[] { "90 3C 00", "90 3E 00" }, Output().Skip(2));
        }
    }
}
