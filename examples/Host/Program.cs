// Stand-in for a VST host: it does the host's part for the MidiProcessor plug-in and no more.
// It creates the plug-in through its command stub, asks CanDo, opens the editor, uses the editor
// window as a user would (stand-in devices, options, one message), sends MIDI in, runs audio
// blocks with audio thru on and off, prints what came back and the L and R meters, saves the chunk
// and restores it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Plugin;
using Jacobi.Vst.Framework;
using Jacobi.Vst.Framework.Plugin;
using Lanvero.Controls;
using MidiProcessor;

namespace Host
{
    internal class Program : IExtensible, IVstMidiProcessor
    {
        public T GetInstance<T>() where T : class
        {
            return this as T;
        }

        public int ChannelCount { get { return 16; } }

        public void Process(VstEventCollection events)
        {
            foreach (VstMidiEvent e in events)
                Console.WriteLine("MIDI to the host: " + BitConverter.ToString(e.MidiData ?? ((VstMidiSysExEvent)e).SysExData));
        }

        [STAThread]
        private static void Main()
        {
            new Program().Run();
        }

        private static Form Window(IVstPlugin plugin)
        {
            IVstPluginEditor editor = plugin.GetInstance<IVstPluginEditor>();
            editor.Open(IntPtr.Zero);
            Console.WriteLine("Editor bounds: " + editor.Bounds);
            return Application.OpenForms.Cast<Form>().Last(f => f.Text == "MidiProcessor");
        }

        private static void Check(Form window, string text, bool value)
        {
            window.Controls.OfType<CheckBox>().First(c => c.Text == text).Checked = value;
        }

        /// <summary>
        /// Presses button on the next dialog titled title, once it shows.
        /// </summary>
        private static void WhenShown(string title, string button)
        {
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
                if (dialog == null)
                    return;
                timer.Dispose();
                dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        private void Blocks(IVstPlugin plugin, Form window, int count, string label)
        {
            VstPluginAudioProcessorBase audio = (VstPluginAudioProcessorBase)plugin.GetInstance<IVstPluginAudioProcessor>();
            VstAudioBuffer[] inputs = { new VstAudioBuffer(256), new VstAudioBuffer(256) };
            VstAudioBuffer[] outputs = { new VstAudioBuffer(256), new VstAudioBuffer(256) };
            for (int i = 0; i < 256; i++)
                inputs[0][i] = inputs[1][i] = (float)Math.Sin(i / 10.0);
            for (int b = 0; b < count; b++)
            {
                audio.Process(inputs, outputs);
                Application.DoEvents();
            }
            ProgressBar[] meters = window.Controls.OfType<ProgressBar>().ToArray();
            Console.WriteLine(label + ": in " + inputs[0][20].ToString("0.000") + ", out " + outputs[0][20].ToString("0.000") + " " + outputs[1][20].ToString("0.000") + ", meters L " + meters[1].Value + " R " + meters[2].Value);
        }

        private void Run()
        {
            string file = Path.GetFullPath("host-chunk.bin");
            StdPluginCommandStub stub = new PluginCommandStub();
            IVstPlugin plugin = stub.CreatePlugin(this);
            foreach (string canDo in new[] { "sendVstEvents", "sendVstMidiEvent", "receiveVstEvents", "receiveVstMidiEvent", "receiveVstTimeInfo", "offline" })
                Console.WriteLine("CanDo " + canDo + ": " + stub.CanDo(canDo));
            Console.WriteLine("Speaker arrangement: " + stub.SetSpeakerArrangement(new VstSpeakerArrangement(), new VstSpeakerArrangement()));

            Form window = Window(plugin);
            Check(window, "From host", true);
            Check(window, "To host", true);
            Check(window, "Audio thru", true);
            CheckedListBox outputs = (CheckedListBox)window.Controls.OfType<CustomComboBox>().ElementAt(1).DropDownControl;
            if (outputs.Items.Count > 0)
            {
                outputs.SetItemChecked(0, true);
                outputs.SelectedIndex = 0;
            }
            WhenShown("Add a message", "Note");
            WhenShown("Note or controller", "OK");
            window.MainMenuStrip.Items[0].PerformClick();
            window.Controls.OfType<Button>().First(b => b.Text == "Send all").PerformClick();

            plugin.GetInstance<IVstMidiProcessor>().Process(new VstEventCollection { new VstMidiEvent(0, 0, 0, new byte[] { 0x90, 64, 100 }, 0, 0) });
            Blocks(plugin, window, 20, "Audio thru on");
            Check(window, "Audio thru", false);
            ((VstPluginWithInterfaceManagerBase)plugin).Resume();
            Blocks(plugin, window, 20, "Audio thru off");

            using (FileStream chunk = File.Create(file))
                plugin.GetInstance<IVstPluginPersistence>().WritePrograms(chunk, plugin.GetInstance<IVstPluginPrograms>().Programs);
            Console.WriteLine("Chunk saved: " + file);
            window.Close();

            IVstPlugin restored = new PluginCommandStub().CreatePlugin(this);
            using (FileStream chunk = File.OpenRead(file))
                restored.GetInstance<IVstPluginPersistence>().ReadPrograms(chunk, restored.GetInstance<IVstPluginPrograms>().Programs);
            window = Window(restored);
            ListView list = window.Controls.OfType<ListView>().First();
            Console.WriteLine("Restored messages: " + string.Join(", ", list.Items.Cast<ListViewItem>().Select(i => i.Text)));
            window.Close();
        }
    }
}
