/*
 * Checks the message list through the window's own menus and dialogs. Messages are added by
 * clicking the Type chooser and filling each dialog, then sent. The lines written to Synth.out are
 * compared with the expected bytes. Each output line starts with a millisecond time, which
 * GapAroundWait uses to measure waits.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MidiProcessor
{
    public class MessageTests : UiTest
    {
        /// <summary>
        /// A note, a wait with these fields and a note, sent with Send all; the milliseconds
        /// between the two notes at the output.
        /// </summary>
        private int GapAroundWait(MidiProcessorUI ui, params object[] waitFields)
        {
            OpenOutput(ui);
            AddMessage(ui, MessageTypes.Note, "Data 1", 60);
            AddMessage(ui, MessageTypes.Wait, waitFields);
            AddMessage(ui, MessageTypes.Note, "Data 1", 62);
            ui.SendAll();
            Assert.True(Until(() => Output().Length == 2));
            // The first space-separated field of each line is its time; the gap is the second
            // note's time minus the first's, e.g. 1300 and 1600 give 300.
            int[] times = Lines("Synth.out").Select(l => int.Parse(l.Split(' ')[0])).ToArray();
            return times[1] - times[0];
        }

        [Fact]
        public void MessageAddedThroughTheChooserIsShownCheckedAndItsCheckBoxTogglesEnabled()
        {
            MidiProcessorUI ui = Start();
            AddMessage(ui, MessageTypes.Note, "Name", "Middle C", "Data 1", 60, "Data 2", 100);
            // Exactly one message exists; its list item shows the name, holds the message in Tag
            // and starts checked, and the item's check box drives Enabled.
            MessageItem mi = Assert.Single(ui.mList);
            ListViewItem item = ui.listView.Items[0];
            Assert.Equal("Middle C", item.Text);
            Assert.Same(mi, item.Tag);
            Assert.True(item.Checked);
            // No channel field was filled, yet Channel holds the status byte 0x90, so channel 1 is
            // the default.
            Assert.Equal(0x90, mi.Channel);
            item.Checked = false;
            Assert.False(mi.Enabled);
            item.Checked = true;
            Assert.True(mi.Enabled);
        }

        [Fact]
        public void SendAllSendsEachKindsBytesInListOrder()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            AddMessage(ui, MessageTypes.Note, "Channel", 2, "Data 1", 60, "Data 2", 100);
            AddMessage(ui, MessageTypes.BankProgramChange, "Bank change", true, "Bank (controller 0)", 1, "Bank (controller 32)", 2, "Program change", true, "Program", 5);
            // The SysEx kind is chosen by the button's text and the add menu is clicked by hand,
            // since AddMessage fills only a MessageDialog.
            WhenShown<Type>(t => t.Controls.OfType<Button>().First(b => b.Text == "SysEx").PerformClick());
            WhenShown<SysEx>(d =>
            {
                // The group 100 has three digits, so this entry is expected not to be taken; the
                // dialog stays open and the second Accept fills valid bytes, the only SysEx in the
                // expected output.
                Accept(d, "Bytes (hex)", "F0 7E 100 F7");
                Accept(d, "Bytes (hex)", "F0 7E 7F 09 01 F7");
            });
            ui.addToolStripMenuItem.PerformClick();
            AddMessage(ui, MessageTypes.AnyMM, "Status", 0xE0, "Data 1", 0, "Data 2", 64);
            ui.SendAll();
            // Worked bytes: channel 2 turns 0x90 into 91, 60 and 100 are 3C and 64, banks 1 and 2
            // go out on controllers 00 and 20, program 5 as C0 05, and data 0 and 64 as 00 40.
            string[] expected = { "91 3C 64", "B0 00 01", "B0 20 02", "C0 05", "F0 7E 7F 09 01 F7", "E0 00 40" };
            Assert.True(Until(() => Output().Length == 6));
            Assert.Equal(expected, Output());
        }

        [Fact]
        public void SendGivesTheSelectionInListOrder()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            AddMessage(ui, MessageTypes.Note, "Data 1", 60, "Data 2", 100);
            AddMessage(ui, MessageTypes.Wait, "Milliseconds", 100);
            AddMessage(ui, MessageTypes.Note, "Kind", 0, "Data 1", 60);
            ui.Show();
            // All three items are selected, the wait too; only the two notes produce lines, and
            // Kind 0 with no Data 2 gives the note-off 80 3C 00.
            foreach (ListViewItem item in ui.listView.Items)
                item.Selected = true;
            Press(ui, "SendBtn_Click");
            Assert.True(Until(() => Output().Length == 2));
            Assert.Equal(new[] { "90 3C 64", "80 3C 00" }, Output());
        }

        [Fact]
        public void WaitDelaysTheNextMessage()
        {
            Assert.InRange(GapAroundWait(Start(), "Milliseconds", 300), 280, 400);
        }

        [Fact]
        public void WaitInBeatsFollowsTheTempo()
        {
            // One beat divided by two asks for half a beat, so the gap follows the window's tempo.
            Assert.InRange(GapAroundWait(Start(), "Beats (0: milliseconds)", 1, "Beats divided by", 2), 230, 350);
        }

        [Fact]
        public void VariableLengthensAWait()
        {
            MidiProcessorUI ui = Start();
            ui.variables.Add(new Var { Name = "beats", UBound = 100, Value = 10 });
            // Worked: 100 ms plus the variable's value 10 times 20 ms a unit makes 300 ms, inside
            // the 280 to 400 range.
            Assert.InRange(GapAroundWait(ui, "Milliseconds", 100, "Longer by variable", 1, "Milliseconds a unit", 20), 280, 400);
        }

        [Fact]
        public void SendEnabledLeavesDisabledMessagesOut()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            AddMessage(ui, MessageTypes.Note, "Data 1", 60);
            AddMessage(ui, MessageTypes.Note, "Data 1", 62);
            ui.listView.Items[0].Checked = false;
            // The first item is unchecked, so only the 62 note (3E) is sent; the pause after the
            // first line makes sure the disabled one does not follow late.
            ui.SendEnabled(false);
            Assert.True(Until(() => Output().Length == 1));
            Pump(100);
            Assert.Equal(new[] { "90 3E 00" }, Output());
        }

        [Fact]
        public void LinkedTwinFollowsAnEdit()
        {
            MidiProcessorUI ui = Start();
            AddMessage(ui, MessageTypes.Note, "Name", "Head", "Data 1", 60);
            AddMessage(ui, MessageTypes.Note, "Name", "Twin", "Data 1", 60);
            MessageItem head = ui.mList[0], twin = ui.mList[1];
            head.Linked = head;
            twin.Linked = head;
            WhenShown<Controller>(d => Accept(d, "Data 1", 64, "Data 2", 20));
            // The double click flips the head's check box once before the edit; the asserts then
            // expect the head still enabled and the twin carrying the new data 64 and 20 but
            // keeping its own name.
            DoubleClick(ui, 0);
            Assert.Equal(new byte[] { 64, 20 }, new[] { twin.Param1, twin.Param2 });
            Assert.True(head.Enabled);
            Assert.Equal("Twin", twin.Name);
        }
    }
}
