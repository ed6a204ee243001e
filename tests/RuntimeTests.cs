/*
 * Checks the standalone window at run time: how it is joined to its Plugin, and how output and
 * input device files are opened and released. It also checks how the output channel list maps
 * clicks to its summary text and the MIDI clock that MidiSync turns on. Input lines are appended
 * to Keys.in and results read back from Synth.out.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Framework;
using Xunit;

namespace MidiProcessor
{
    public class RuntimeTests : UiTest
    {
        [Fact]
        public void StandaloneStartJoinsWindowPluginEditorAndProcessors()
        {
            MidiProcessorUI ui = Start();
            Plugin plugin = ui._plugin;
            Assert.Same(plugin.mList, ui.mList);
            Assert.Same(ui.chListBox, plugin._pluginEditor.ChListBox);
            Assert.Same(plugin._midiProcessor, plugin.GetInstance<MidiProcessor>());
            // Mode is true in this standalone start, and a label beginning with Load appears once
            // the window's loop has run.
            Assert.True(plugin._pluginEditor.Mode);
            Assert.True(Until(() => ui.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Load "))));
        }

        [Fact]
        public void OutputDeviceGetsWhatIsSentAndIsHeldByOneWindowUntilItCloses()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            Assert.Equal("Synth", ui.MidiOutList.Text);
            ui.SendMessage(new MessageItem { Channel = 0x90, Param1 = 60, Param2 = 100 });
            Assert.True(Until(() => Output().Contains("90 3C 64")));
            MidiProcessorUI other = Start();
            string refused = null;
            // A second window asking for the same output gets a dialog titled Error, which is
            // closed, and ends with no device.
            WhenShown<Form>(f => { refused = f.Text; f.Close(); });
            OpenOutput(other);
            Assert.Empty(other.MidiOutDevice);
            Assert.Equal("Error", refused);
            ui.Show();
            ui.Close();
            // Once the first window is closed the device is free, and the second window gets it.
            OpenOutput(other);
            Assert.Single(other.MidiOutDevice);
        }

        [Fact]
        public void OutputChannelListRules()
        {
            MidiProcessorUI ui = Start();
            CheckedListBox list = ui.chListBox;
            // Clicking channel 3 leaves item 0 unchecked and the summary reads 3; item 17 checks
            // 17 items and reads Omni; item 0 leaves a single checked item and reads <None>.
            Click(list, 3);
            Assert.False(list.GetItemChecked(0));
            Assert.Equal("3", ui.MidiOutChannelsList.Text);
            Click(list, 17);
            Assert.Equal(17, list.CheckedItems.Count);
            Assert.Equal("Omni", ui.MidiOutChannelsList.Text);
            Click(list, 0);
            Assert.Equal(1, list.CheckedItems.Count);
            Assert.Equal("<None>", ui.MidiOutChannelsList.Text);
        }

        [Fact]
        public void InputDeviceLineGoesThroughTheEngineToTheOutput()
        {
            MidiProcessorUI ui = Start();
            OpenInput(ui);
            OpenOutput(ui);
            Assert.Equal("Keys", ui.MidiInList.Text);
            // Lets the window's loop run before a line is appended to the input file.
            Pump(50);
            Input("B0 07 40");
            Assert.True(Until(() => Output().SequenceEqual(new[] { "B0 07 40" })));
            // Unchecking the input item closes the device.
            Click((CheckedListBox)ui.MidiInList.DropDownControl, 0, false);
            Assert.Empty(ui.MidiInDevice);
        }

        [Fact]
        public void MidiClockGoesOutWithMidiSync24ABeatUntilTheDemoEnds()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            Pump(200);
            Assert.DoesNotContain("F8", Output());
            ui.MidiSync.Checked = true;
            Assert.True(Until(() => Output().Count(l => l == "F8") > 100));
            int[] times = Lines("Synth.out").Where(l => l.EndsWith(" F8")).Select(l => int.Parse(l.Split(' ')[0])).ToArray();
            // Clocks per beat: intervals counted, times the beat length 60000/bpm ms, over the
            // span in ms; at 120 bpm a beat is 500 ms, so 24 clocks a beat is about 20.8 ms each.
            Assert.InRange((times.Length - 1) * 60000.0 / ui.bpm / (times.Last() - times.First()), 21, 27);
            // Moves the private field rt fifteen minutes into the past; the test expects the clock
            // output to stop then, checked by a line count that does not grow over 200 ms.
            typeof(AudioProcessor).GetField("rt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(ui._plugin._audioProcessor, DateTime.Now.AddMinutes(-15));
            Pump(100);
            int sent = Output().Length;
            Pump(200);
            Assert.Equal(sent, Output().Length);
        }
    }
}
