/*
 * Builds the plugin object that the VST framework asks for its parts. The constructor creates a
 * message list and a parameter factory, takes the UI form or makes one, and then calls the Create*
 * overrides, so the audio processor and editor are cached before the host asks for them. The
 * editor wraps the same form. Dispose reaches through the editor to close the form's MIDI in and
 * out devices and to stop its timer. The InvokeOnUI overloads queue work onto the form's thread,
 * and the plugin serves as its own MIDI source.
 */
using System;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Framework;
using Jacobi.Vst.Framework.Plugin;
using Jacobi.Vst.Core.Plugin;
using NAudio.Midi;

using System.Reflection;
using System.IO;

namespace MidiProcessor
{
    internal class Plugin : VstPluginWithInterfaceManagerBase, IVstPluginMidiSource
    {
        /// <summary>
        /// The form shared with the editor. Every InvokeOnUI overload marshals through it, and the
        /// constructor makes sure it is never null.
        /// </summary>
        private MidiProcessorUI mf;
        public PluginEditor _pluginEditor { get; private set; }
        public MidiProcessor _midiProcessor { get; private set; }
        public AudioProcessor _audioProcessor { get; private set; }

        /// <summary>
        /// BeginInvoke returns at once and the action runs later on the form's thread, so a caller
        /// cannot rely on its effect when this returns. The same holds for every overload below.
        /// Control.BeginInvoke throws if the form's window handle has not been created.
        /// </summary>
        public void InvokeOnUI(Action<int> action, int index) { mf.BeginInvoke(action, index); }

        public void InvokeOnUI(Action<double> action, double value) { mf.BeginInvoke(action, value); }

        public void InvokeOnUI(Action action) { mf.BeginInvoke(action); }

        public void InvokeOnUI(Action<MessageItem> action, MessageItem message) { mf.BeginInvoke(action, message); }

        public void InvokeOnUI(Action<string> action, string text) { mf.BeginInvoke(action, text); }

        /// <summary>
        /// Packs major and minor into one integer as major × 1000 + minor. For example, 2.5 gives
        /// 2005.
        /// </summary>
        private static int VERSION = 1000 * Infos.AssemblyVersion().Major + Infos.AssemblyVersion().Minor;
        private static String NAME = Infos.ProductName();
        public PluginParameterFactory ParameterFactory { get; private set; }

        public MessageList mList { get; set; }

        /// <summary>
        /// The form is assigned before CreateEditor because PluginEditor stores it and sets its
        /// back-reference. Only the audio processor and the editor are kept from these calls. The
        /// persistence, MIDI source and programs results are thrown away here.
        /// </summary>
        public Plugin(MidiProcessorUI mf)
            : base(Infos.ProductName(), new VstProductInfo(NAME, Infos.Company(), VERSION),
                    VstPluginCategory.Synth, VstPluginCapabilities.None, 0, 942814003)
        {
            mList = new MessageList();
            ParameterFactory = new PluginParameterFactory();

            // A null argument, as the command stub passes, makes the plugin build its own form
            // with itself as owner.
            this.mf = mf ?? new MidiProcessorUI(this);
            CreateAudioProcessor(null);
            CreateEditor(null);
            CreatePersistence(null);
            CreateMidiSource(null);
            CreatePrograms(null);

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Work is done only when b is true. It relies on _pluginEditor, which the constructor
        /// sets. Each device list is null-checked because the editor returns null when its form is
        /// missing.
        /// </summary>
        protected override void Dispose(bool b)
        {
            if (b && _pluginEditor.GetMidiOutDevice() != null)
            {         
                foreach (MidiOut mo in _pluginEditor.GetMidiOutDevice())
                    mo.Dispose();
            }
            if (b && _pluginEditor.GetMidiInDevice() != null)
            {
                foreach (MidiIn mi in _pluginEditor.GetMidiInDevice())
                    mi.Dispose();
            }
            // The timer is stopped but not disposed.
            if (b && _pluginEditor.getTimer() != null)
            {
                _pluginEditor.getTimer().Stop();
            }
        }

        public override void Resume()
        {
            // Sets the processor's cleaned flag back to false each time the host resumes
            // processing.
            _audioProcessor.OutAudioChannelsCleaned = false;
        }

        // this method will be called by the base class, each time it 
        // needs a audio processor instance.
        protected override IVstPluginAudioProcessor CreateAudioProcessor(IVstPluginAudioProcessor instance)
        {
            try
            {
                // A new processor is made only when the base class passes null and none was made
                // yet. A missing dependency file is shown by name, and the passed instance (or the
                // processor made before) is returned.
                if (instance == null && _audioProcessor == null)
                {
                    _audioProcessor = new AudioProcessor(this);
                    return _audioProcessor;
                }
            }
            catch (FileNotFoundException ex)
            {
                MessageBox.Show(ex.FileName);
            }
            return instance ?? _audioProcessor;
        }

        /// <summary>
        /// Uses the same caching rule as the audio processor, without the try. One editor is
        /// created and handed back on later calls.
        /// </summary>
        protected override IVstPluginEditor CreateEditor(IVstPluginEditor instance)
        {
            if (instance == null && _pluginEditor == null)
            {
                _pluginEditor = new PluginEditor(this, mf);
                return _pluginEditor;
            }
            return instance ?? _pluginEditor;
        }

        /// <summary>
        /// Unlike the audio processor and editor, persistence and programs are not cached. Each
        /// call with null returns a new object.
        /// </summary>
        protected override IVstPluginPersistence CreatePersistence(IVstPluginPersistence instance)
        {
            if (instance == null) return new PluginPersistence(this);
            return instance;
        }

        protected override IVstPluginPrograms CreatePrograms(IVstPluginPrograms instance)
        {
            if (instance == null) return new PluginPrograms(this);
            return instance;
        }

        /// <summary>
        /// Not called from the constructor, so _midiProcessor stays null until the base class asks.
        /// Each null call replaces the stored processor with a new one.
        /// </summary>
        protected override IVstMidiProcessor CreateMidiProcessor(IVstMidiProcessor instance)
        {
            if (instance == null)
            {
                _midiProcessor = new MidiProcessor(this);
                return _midiProcessor;
            }
            return instance;
        }

        /// <summary>
        /// Ignores the argument and returns this plugin, whose ChannelCount serves as the MIDI
        /// source.
        /// </summary>
        protected override IVstPluginMidiSource CreateMidiSource(IVstPluginMidiSource instance)
        {
            return this;
        }

        /// <summary>
        /// Returns 16 when the host exposes an IVstMidiProcessor and 0 otherwise. With no host
        /// attached, the result is 0.
        /// </summary>
        public int ChannelCount
        {
            get
            {
                IVstMidiProcessor midiProcessor = null;
                if (Host != null)
                {
                    midiProcessor = Host.GetInstance<IVstMidiProcessor>();
                }

                if (midiProcessor != null)
                    return 16;
                else
                    return 0;
            }
        }
    }
}
