/*
 * Drives the plug-in the way a VST host would, with the test class acting as the host. It passes
 * itself to CreatePlugin, answers GetInstance with itself, and collects each MIDI event the
 * plug-in hands back in received. Each test first builds a plug-in and its window through Create.
 * It then checks the editor binding, audio pass-through, the MIDI round trip or a saved chunk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Plugin;
using Jacobi.Vst.Framework;
using Jacobi.Vst.Framework.Plugin;
using Xunit;

namespace MidiProcessor
{
    public class HostTests : UiTest, IExtensible, IVstMidiProcessor
    {
        /// <summary>
        /// Holds the data bytes of each MIDI event the plug-in sends to this host, in arrival
        /// order; the MIDI test compares it with the expected events.
        /// </summary>
        private readonly List<byte[]> received = new List<byte[]>();

        public T GetInstance<T>() where T : class
        {
            // A cast, not a lookup: asking for IVstMidiProcessor yields this object, which is how
            // the plug-in reaches Process below; an interface the class does not implement yields
            // null.
            return this as T;
        }

        public int ChannelCount { get { return 16; } }

        public void Process(VstEventCollection events)
        {
            // Each event is cast to VstMidiEvent, so a collection holding another event kind would
            // throw here.
            received.AddRange(events.Select(e => ((VstMidiEvent)e).MidiData));
        }

        /// <summary>
        /// The host's start: the command stub creates the plug-in; the Welcome notice is closed.
        /// </summary>
        private Plugin Create(out MidiProcessorUI ui)
        {
            // Only the first call in a test makes the device folder, with one output and no input;
            // a second Create reuses it, which the chunk test relies on.
            if (folder == null)
                Devices("Synth.out");
            // Queued before the plug-in is built because the Welcome notice opens while
            // CreatePlugin runs; the timer then clicks its OK button.
            WhenShown<Welcome>(w => w.AcceptButton.PerformClick());
            StdPluginCommandStub stub = new PluginCommandStub();
            Plugin plugin = (Plugin)stub.CreatePlugin(this);
            Assert.Equal(VstCanDoResult.Yes, stub.CanDo("receiveVstMidiEvent"));
            Assert.Equal(VstCanDoResult.No, stub.CanDo("offline"));
            // The window is reached through the editor's list view, so the first test can check
            // that window and editor belong to the same plug-in.
            ui = (MidiProcessorUI)plugin._pluginEditor.listView.FindForm();
            Track(ui);
            return plugin;
        }

        [Fact]
        public void CommandStubCreatesThePluginWithOneWindowBoundToIt()
        {
            MidiProcessorUI ui;
            Plugin plugin = Create(out ui);
            Assert.Same(plugin, ui._plugin);
            Assert.True(ui.IsHandleCreated);
            // GetInstance on the plug-in returns its own editor and audio processor, and the
            // plug-in itself as MIDI source.
            Assert.Same(plugin._pluginEditor, plugin.GetInstance<IVstPluginEditor>());
            Assert.Same(plugin._audioProcessor, plugin.GetInstance<IVstPluginAudioProcessor>());
            Assert.Same(plugin, plugin.GetInstance<IVstPluginMidiSource>());
            Assert.Equal(16, plugin.ChannelCount);
            // Opened with a zero parent handle; afterwards exactly one open window is bound to
            // this plug-in and it is visible.
            plugin._pluginEditor.Open(System.IntPtr.Zero);
            Assert.Same(ui, Application.OpenForms.OfType<MidiProcessorUI>().Single(f => f._plugin == plugin));
            Assert.True(ui.Visible);
        }

        [Fact]
        public void AudioPassesThroughWithAudioThruAndIsSilentWhenBypassed()
        {
            MidiProcessorUI ui;
            Plugin plugin = Create(out ui);
            VstPluginAudioProcessorBase audio = (VstPluginAudioProcessorBase)plugin.GetInstance<IVstPluginAudioProcessor>();
            VstAudioBuffer[] inputs = { new VstAudioBuffer(64), new VstAudioBuffer(64) };
            VstAudioBuffer[] outputs = { new VstAudioBuffer(64), new VstAudioBuffer(64) };
            for (int i = 0; i < 64; i++)
            {
                // Rising ramps: channel 0 peaks at 63/64 and channel 1 at 63/128, so sample 32 of
                // channel 1 is 32/128 = 0.25.
                inputs[0][i] = i / 64f;
                inputs[1][i] = i / 128f;
            }
            ProgressBar[] meters = ui.Controls.OfType<ProgressBar>().ToArray();
            ui.AudioThru = true;
            for (int block = 0; block < 20; block++)
                audio.Process(inputs, outputs);
            Assert.Equal(0.25f, outputs[1][32]);
            // The awaited values match the peaks times 100, truncated: 98.4 gives 98 and 49.2
            // gives 49.
            Assert.True(Until(() => meters[1].Value == 98 && meters[2].Value == 49));
            ui.AudioThru = false;
            plugin.Resume();
            for (int block = 0; block < 20; block++)
                audio.Process(inputs, outputs);
            Assert.Equal(0f, outputs[1][32]);
            Assert.True(Until(() => meters[1].Value == 0 && meters[2].Value == 0));
        }

        [Fact]
        public void MidiFromTheHostIsProcessedAndComesBackToIt()
        {
            MidiProcessorUI ui;
            Plugin plugin = Create(out ui);
            VstPluginAudioProcessorBase audio = (VstPluginAudioProcessorBase)plugin.GetInstance<IVstPluginAudioProcessor>();
            VstAudioBuffer[] buffers = { new VstAudioBuffer(256), new VstAudioBuffer(256) };
            ui.fromHost = ui.toHost = true;
            // Item 2 of the channel list is channel 2, so with the channeliser on, the note-on
            // 0x90 (channel 1) must come back as 0x91.
            Click(ui.chListBox, 2);
            ui.Channeliser.Checked = true;
            plugin.GetInstance<IVstMidiProcessor>().Process(new VstEventCollection { new VstMidiEvent(0, 0, 0, new byte[] { 0x90, 60, 100 }, 0, 0) });
            // The check on received follows an audio block, which is where the test expects the
            // processed event to be handed back.
            audio.Process(buffers, buffers);
            Assert.Equal(new[] { new byte[] { 0x91, 60, 100 } }, received);
            // With fromHost off the second note (62) is ignored, so received still holds only the
            // first event.
            ui.fromHost = false;
            plugin.GetInstance<IVstMidiProcessor>().Process(new VstEventCollection { new VstMidiEvent(0, 0, 0, new byte[] { 0x90, 62, 100 }, 0, 0) });
            audio.Process(buffers, buffers);
            Assert.Single(received);
        }

        [Fact]
        public void ChunkSavedByTheHostRestoresIntoAFreshPlugin()
        {
            MidiProcessorUI ui;
            Plugin plugin = Create(out ui);
            ui.mList.Add(new MessageItem { Name = "saved", Channel = 0x90, Param1 = 60 });
            ui.toHost = true;
            MemoryStream chunk = new MemoryStream();
            plugin.GetInstance<IVstPluginPersistence>().WritePrograms(chunk, plugin.GetInstance<IVstPluginPrograms>().Programs);
            // The first plug-in is gone before the fresh one is created, so the restored values
            // can only come from the chunk.
            plugin.Dispose();

            MidiProcessorUI restored;
            Plugin fresh = Create(out restored);
            // Rewound to the start; otherwise ReadPrograms would begin at the end of the written
            // data.
            chunk.Position = 0;
            fresh.GetInstance<IVstPluginPersistence>().ReadPrograms(chunk, fresh.GetInstance<IVstPluginPrograms>().Programs);
            Assert.Equal(new[] { "saved" }, fresh.mList.Select(m => m.Name));
            Assert.True(restored.toHost);
        }
    }
}
