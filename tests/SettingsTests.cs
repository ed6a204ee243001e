/*
 * Checks saving and loading of a window's settings and presets. Settings serialises a window
 * through WriteSettings into a byte array, and Read loads such bytes into another window, so a
 * round trip can be compared byte for byte. Presets hold these same bytes, which is how choosing a
 * preset replaces the message list. One test also starts the program as a separate process with a
 * settings file as its argument.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MidiProcessor
{
    public class SettingsTests : UiTest
    {
        private static byte[] Settings(MidiProcessorUI ui)
        {
            MemoryStream data = new MemoryStream();
            ui.WriteSettings(new BinaryWriter(data));
            return data.ToArray();
        }

        private static void Read(MidiProcessorUI ui, byte[] data)
        {
            // The second argument is passed as true in every read these tests make.
            ui.ReadSettings(new BinaryReader(new MemoryStream(data)), true);
        }

        [Fact]
        public void WrittenSettingsReadIntoAFreshWindowAreWrittenTheSame()
        {
            MidiProcessorUI ui = Start();
            OpenInput(ui);
            OpenOutput(ui);
            Click(ui.chListBox, 5);
            ui.fromHost = ui.MidiSync.Checked = ui.SendMessages.Checked = ui.MinimizeToTray = ui.Filter = true;
            ui.ManualTempo = 90;
            ui.NextSceneStatus = 0xB0;
            ui.NextSceneController = 64;
            ui.SendEnabledChannel = 3;
            ui.variables.Add(new Var { Name = "a", UBound = 9, Type = 2, Value = 4 });
            ui.variables.Add(new Var { Name = "b", Description = "second", LBound = -3, UBound = 3 });
            GroupItem group = new GroupItem { Name = "g", Description = "group" };
            group.TriggersList.Add(new TriggerItem { Name = "t", Channel = { 1, 2 }, Status = { 0x90 }, ValueType = 2, ValueV1 = 3, ValueV2 = 9, Filter = true });
            ui.groups.Add(group);
            // One message per MessageTypes value, each in the group, so every kind's fields go
            // through the writer.
            foreach (MessageTypes kind in System.Enum.GetValues(typeof(MessageTypes)))
                ui.mList.Add(new MessageItem { Type = (int)kind, Name = kind.ToString(), Channel = 0x91, Param1 = 5, WaitTime = 100, Cyclic = true, Groups = { group } });
            // Indexes 6 and 10 pick messages by their place in the enum order; they get transform
            // settings so those parts are written too.
            MessageItem transform = ui.mList[6], variable = ui.mList[10];
            transform.Trans1.Channel = new System.Collections.Generic.List<int> { 0, 3 };
            transform.Trans1.Status.Add(0xB0);
            transform.Trans2.ControllerType = 2;
            variable.Trans1.Channel = new System.Collections.Generic.List<int> { 1, 0 };
            ui.mList[0].Variables["Param2"] = 2;
            // Cross references between messages (link, base, stop list, group number, trigger
            // target) are set so the reader must resolve them back to items.
            ui.mList[0].Linked = ui.mList[0];
            ui.mList[1].Linked = ui.mList[0];
            ui.mList[1].LinkNum = 1;
            ui.mList[2].Base = ui.mList[1];
            ui.mList[4].SysExData = new byte[] { 0xF0, 1, 0xF7 };
            ui.mList[8].MessagesToStop.Add(ui.mList[3]);
            ui.mList[9].GroupNum.Add(0);
            TriggerItem trigger = new TriggerItem { Name = "top", Channel = { 0 }, Status = { 0xB0 }, ControllerType = 1, ControllerV1 = 7 };
            trigger.mitem.Add(ui.mList[5]);
            ui.TriggersList.Add(trigger);
            ui.linkedCounter = 1;
            ui.LinksList.Items.Add("Link 1");
            // The first plug-in is disposed before the fresh window starts, so the fresh one can
            // open the same devices.
            byte[] written = Settings(ui);
            ui._plugin.Dispose();

            MidiProcessorUI fresh = Start();
            Read(fresh, written);
            // Writing the read settings again must give the same bytes; the fresh window also
            // shows the 11 messages, the Synth output and channel 5.
            Assert.Equal(written, Settings(fresh));
            Assert.Equal(11, fresh.listView.Items.Count);
            Assert.Equal("Synth", fresh.MidiOutList.Text);
            Assert.Equal("5", fresh.MidiOutChannelsList.Text);
        }

        [Fact]
        public void ReadingSkipsDevicesThatAreGoneAndRefusesAnotherVersion()
        {
            Devices("Keys.in", "Monitor.out", "Synth.out");
            MidiProcessorUI ui = Start();
            // Index 0 is the first output listed; after the folder is rebuilt without Monitor.out,
            // the fresh window ends with no output and shows <None>.
            OpenOutput(ui, 0);
            byte[] written = Settings(ui);
            ui._plugin.Dispose();

            Devices("Keys.in", "Synth.out");
            MidiProcessorUI fresh = Start();
            Read(fresh, written);
            Assert.Empty(fresh.MidiOutDevice);
            Assert.Equal("<None>", fresh.MidiOutList.Text);
            fresh.mList.Add(new MessageItem());
            // Changing the first byte makes the reader refuse the data with InvalidDataException,
            // and the message added before stays, so the failed read leaves the list as it was.
            written[0]++;
            Assert.Throws<InvalidDataException>(() => Read(fresh, written));
            Assert.Single(fresh.mList);
        }

        [Fact]
        public void SettingsFileNamedAtTheStartIsLoaded()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            ui.MidiSync.Checked = ui.StartMinimized = true;
            string file = Path.Combine(folder, "settings.bin");
            File.WriteAllBytes(file, Settings(ui));
            ui._plugin.Dispose();
            // Empties the output file so an F8 found afterwards can only come from the started
            // program.
            File.WriteAllText(Path.Combine(folder, "Synth.out"), "");

            // CodeBase is a URI, so LocalPath turns it into a file path for mono.
            string exe = new System.Uri(typeof(MidiProcessorUI).Assembly.CodeBase).LocalPath;
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                try
                {
                    // Each round presses Return on a visible window named Welcome through xdotool,
                    // then waits up to 1 s for a clock byte; rounds repeat for up to 20 s, and the
                    // clock is expected because MidiSync was saved on.
                    Assert.True(Until(() => Run("xdotool", "search --onlyvisible --name ^Welcome$ key --window %1 Return") >= 0 && Until(() => Output().Contains("F8"), 1000), 20000));
                }
                finally
                {
                    // A program still running is killed so it does not outlive the test.
                    if (!program.HasExited)
                        program.Kill();
                }
            }
        }

        private static int Run(string command, string arguments)
        {
            // Output and error are redirected so the tool's text does not mix into the test's
            // console.
            using (Process p = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void NewPresetLoadsTheListItWasMadeWith()
        {
            MidiProcessorUI ui = Start();
            ui.mList.Add(new MessageItem { Name = "first" });
            WhenShown<Preset>(d => Accept(d, "Name", "one"));
            // The test expects button26_Click to store the current list as the preset named in the
            // dialog and button30_Click to load it back.
            Press(ui, "button26_Click");
            Assert.Equal("one", ui.PresetsCombo.Text);
            ui.mList.Add(new MessageItem { Name = "second" });
            Press(ui, "button30_Click");
            // The second message was added after the preset was made, so loading brings back only
            // first.
            Assert.Equal(new[] { "first" }, ui.mList.Select(m => m.Name));
            Assert.Equal("first", ui.listView.Items[0].Text);
        }

        [Fact]
        public void DeletingAPresetAnsweredNoKeepsIt()
        {
            MidiProcessorUI ui = Start();
            ui.PresetsList.Add(new PresetItem { Name = "one", Data = Settings(ui) });
            ui.PresetsCombo.Items.Add("one");
            ui.PresetsCombo.SelectedIndex = 0;
            // The ampersand is removed from the button text because a mnemonic may mark the No and
            // Yes buttons.
            WhenShown<Form>(box => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "No").PerformClick());
            Press(ui, "button28_Click");
            Assert.Single(ui.PresetsList);
            WhenShown<Form>(box => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
            // Answered No, the preset stays; answered Yes, it leaves both the list and the combo
            // box.
            Press(ui, "button28_Click");
            Assert.Empty(ui.PresetsList);
            Assert.Empty(ui.PresetsCombo.Items);
        }

        [Fact]
        public void ControllerLoadsTheNextAndPreviousEnabledScene()
        {
            MidiProcessorUI ui = Start();
            OpenInput(ui);
            OpenOutput(ui);
            ui.NextSceneStatus = ui.PrevSceneStatus = 0xB0;
            ui.NextSceneController = 20;
            ui.PrevSceneController = 21;
            ui.SendMessages.Checked = true;
            foreach (string name in new[] { "A", "B", "C" })
            {
                ui.mList.Clear();
                // Each preset holds one note whose data is its name's character code: A is 65 and
                // C is 67, written 43 in the output.
                ui.mList.Add(new MessageItem { Name = name, Channel = 0x90, Param1 = (byte)name[0] });
                // B is saved disabled, so stepping skips it.
                ui.PresetsList.Add(new PresetItem { Name = name, Data = Settings(ui), Enabled = name != "B" });
                ui.PresetsCombo.Items.Add(name);
            }
            ui.PresetsCombo.SelectedIndex = 0;
            Pump(50);
            // Controller 20 (14 hex) is the next-scene control: from A, B is skipped, C is loaded
            // and its note sent, since SendMessages is on.
            Input("B0 14 7F");
            Assert.True(Until(() => ui.PresetsCombo.SelectedIndex == 2));
            Assert.Equal("C", ui.mList.Single().Name);
            Assert.True(Until(() => Output().Contains("90 43 00")));
            // Controller 21 (15 hex) steps back from C to A, again past B.
            Input("B0 15 7F");
            Assert.True(Until(() => ui.PresetsCombo.SelectedIndex == 0));
            Assert.Equal("A", ui.mList.Single().Name);
        }
    }
}
