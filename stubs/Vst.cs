// Stand-in for VST.NET (Jacobi.Vst.Core, Jacobi.Vst.Framework): only the members MidiProcessor calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using Jacobi.Vst.Core;
using Jacobi.Vst.Framework;
using Jacobi.Vst.Framework.Plugin;

namespace Jacobi.Vst.Core
{
    public enum VstEventTypes { MidiEvent, MidiSysExEvent }

    public abstract class VstEvent
    {
        protected VstEvent(VstEventTypes eventType, int deltaFrames)
        {
            EventType = eventType;
            DeltaFrames = deltaFrames;
        }

        public VstEventTypes EventType { get; protected set; }
        public int DeltaFrames { get; set; }
    }

    public class VstMidiEvent : VstEvent
    {
        public VstMidiEvent(int deltaFrames, int noteLength, int noteOffset, byte[] midiData, short detune, byte noteOffVelocity)
            : base(VstEventTypes.MidiEvent, deltaFrames)
        {
            NoteLength = noteLength;
            NoteOffset = noteOffset;
            MidiData = midiData;
            Detune = detune;
            NoteOffVelocity = noteOffVelocity;
        }

        public byte[] MidiData { get; set; }
        public int NoteLength { get; set; }
        public int NoteOffset { get; set; }
        public short Detune { get; set; }
        public byte NoteOffVelocity { get; set; }
        public int[] MidiDataEx { get; set; }
        public int Param { get; set; }
    }

    // Deviation: derived from VstMidiEvent because the program casts every queued event to VstMidiEvent.
    public class VstMidiSysExEvent : VstMidiEvent
    {
        public VstMidiSysExEvent(int deltaFrames, byte[] sysExData)
            : base(deltaFrames, 0, 0, null, 0, 0)
        {
            EventType = VstEventTypes.MidiSysExEvent;
            SysExData = sysExData;
        }

        public byte[] SysExData { get; }
    }

    public enum VstCanDoResult { No = -1, Unknown = 0, Yes = 1 }

    public enum VstPluginCanDo
    {
        Unknown,
        SendVstEvents,
        SendVstMidiEvent,
        ReceiveVstEvents,
        ReceiveVstMidiEvent,
        ReceiveVstTimeInfo
    }

    public class VstSpeakerArrangement { }

    public class VstPatchChunkInfo { }

    public enum VstVirtualKey { None }

    [Flags]
    public enum VstModifierKeys { None = 0 }

    public enum VstKnobMode { CircularMode }

    public class VstProductInfo
    {
        public VstProductInfo(string product, string vendor, int version)
        {
            Product = product;
            Vendor = vendor;
            Version = version;
        }

        public string Product { get; }
        public string Vendor { get; }
        public int Version { get; }
    }

    public enum VstPluginCategory { Unknown, Synth }

    [Flags]
    public enum VstPluginCapabilities { None = 0 }

    public class VstAudioBuffer
    {
        private readonly float[] samples;

        public VstAudioBuffer(int sampleCount)
        {
            samples = new float[sampleCount];
        }

        public int SampleCount { get { return samples.Length; } }

        public float this[int index]
        {
            get { return samples[index]; }
            set { samples[index] = value; }
        }
    }
}

namespace Jacobi.Vst.Core.Plugin
{
    public abstract class StdPluginCommandStub
    {
        protected abstract IVstPlugin CreatePluginInstance();

        // The one call a host makes to create the plug-in.
        public IVstPlugin CreatePlugin(IExtensible host)
        {
            IVstPlugin plugin = CreatePluginInstance();
            VstPluginWithInterfaceManagerBase managed = plugin as VstPluginWithInterfaceManagerBase;
            if (managed != null)
            {
                managed.Host = host;
            }
            return plugin;
        }

        public virtual bool SetSpeakerArrangement(VstSpeakerArrangement saInput, VstSpeakerArrangement saOutput)
        {
            return false;
        }

        // What the host asks through the stub; the library knows no capability of its own.
        public virtual VstCanDoResult CanDo(string cando)
        {
            return VstCanDoResult.Unknown;
        }

        public virtual bool EditorKeyDown(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers)
        {
            // Both key calls return false here without reaching the plug-in's editor, whereas
            // VST.NET's command stub hands the key to the editor's KeyDown or KeyUp when there is
            // an editor.
            return false;
        }

        public virtual bool EditorKeyUp(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers)
        {
            return false;
        }

        public VstPluginCanDo ParsePluginCanDo(string cando)
        {
            string[] names = { "sendVstEvents", "sendVstMidiEvent", "receiveVstEvents", "receiveVstMidiEvent", "receiveVstTimeInfo" };
            VstPluginCanDo[] values =
            {
                VstPluginCanDo.SendVstEvents, VstPluginCanDo.SendVstMidiEvent, VstPluginCanDo.ReceiveVstEvents,
                VstPluginCanDo.ReceiveVstMidiEvent, VstPluginCanDo.ReceiveVstTimeInfo
            };
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], cando, StringComparison.OrdinalIgnoreCase))
                {
                    return values[i];
                }
            }
            return VstPluginCanDo.Unknown;
        }
    }
}

namespace Jacobi.Vst.Framework
{
    public interface IExtensible
    {
        T GetInstance<T>() where T : class;
    }

    public interface IVstPlugin : IExtensible { }

    public interface IVstPluginAudioProcessor { }

    public interface IVstPluginEditor
    {
        Rectangle Bounds { get; }
        void Close();
        void KeyDown(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers);
        void KeyUp(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers);
        VstKnobMode KnobMode { get; set; }
        void Open(IntPtr hWnd);
        void ProcessIdle();
    }

    public interface IVstPluginPersistence
    {
        bool CanLoadChunk(VstPatchChunkInfo chunkInfo);
        void ReadPrograms(Stream stream, VstProgramCollection programs);
        void WritePrograms(Stream stream, VstProgramCollection programs);
    }

    public interface IVstPluginPrograms
    {
        VstProgramCollection Programs { get; }
    }

    public interface IVstMidiProcessor
    {
        int ChannelCount { get; }
        void Process(VstEventCollection events);
    }

    public interface IVstPluginMidiSource
    {
        int ChannelCount { get; }
    }

    public interface IVstHostSequencer { }

    public class VstEventCollection : Collection<VstEvent> { }

    public class VstProgramCollection { }
}

namespace Jacobi.Vst.Framework.Plugin
{
    public abstract class VstPluginWithInterfaceManagerBase : IVstPlugin
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        protected VstPluginWithInterfaceManagerBase(string name, VstProductInfo productInfo, VstPluginCategory category,
            VstPluginCapabilities capabilities, int initialDelay, int pluginID)
        {
            // This stub drops category, capabilities, initialDelay and pluginID, whereas VST.NET
            // keeps them on the plug-in for the host to read.
            Name = name;
            ProductInfo = productInfo;
        }

        public string Name { get; }
        public VstProductInfo ProductInfo { get; }
        public IExtensible Host { get; internal set; }

        // Creates (once) and returns the instance of the interface that T is or implements; null if none.
        public T GetInstance<T>() where T : class
        {
            Type[] kinds =
            {
                typeof(IVstPluginAudioProcessor), typeof(IVstPluginEditor), typeof(IVstPluginPersistence),
                typeof(IVstPluginPrograms), typeof(IVstMidiProcessor), typeof(IVstPluginMidiSource)
            };
            foreach (Type kind in kinds)
            {
                if (!kind.IsAssignableFrom(typeof(T)))
                {
                    continue;
                }
                lock (instances)
                {
                    object instance;
                    if (!instances.TryGetValue(kind, out instance))
                    {
                        instance = Create(kind);
                        instances[kind] = instance;
                    }
                    return instance as T;
                }
            }
            return null;
        }

        private object Create(Type kind)
        {
            if (kind == typeof(IVstPluginAudioProcessor))
            {
                return CreateAudioProcessor(this as IVstPluginAudioProcessor);
            }
            if (kind == typeof(IVstPluginEditor))
            {
                return CreateEditor(this as IVstPluginEditor);
            }
            if (kind == typeof(IVstPluginPersistence))
            {
                return CreatePersistence(this as IVstPluginPersistence);
            }
            if (kind == typeof(IVstPluginPrograms))
            {
                return CreatePrograms(this as IVstPluginPrograms);
            }
            if (kind == typeof(IVstMidiProcessor))
            {
                return CreateMidiProcessor(this as IVstMidiProcessor);
            }
            return CreateMidiSource(this as IVstPluginMidiSource);
        }

        protected virtual IVstPluginAudioProcessor CreateAudioProcessor(IVstPluginAudioProcessor instance)
        {
            return instance;
        }

        protected virtual IVstPluginEditor CreateEditor(IVstPluginEditor instance)
        {
            return instance;
        }

        protected virtual IVstPluginPersistence CreatePersistence(IVstPluginPersistence instance)
        {
            return instance;
        }

        protected virtual IVstPluginPrograms CreatePrograms(IVstPluginPrograms instance)
        {
            return instance;
        }

        protected virtual IVstMidiProcessor CreateMidiProcessor(IVstMidiProcessor instance)
        {
            return instance;
        }

        protected virtual IVstPluginMidiSource CreateMidiSource(IVstPluginMidiSource instance)
        {
            return instance;
        }

        public virtual void Resume() { }

        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class VstPluginAudioProcessorBase : IVstPluginAudioProcessor
    {
        protected VstPluginAudioProcessorBase(int audioInputCount, int audioOutputCount, int tailSize)
        {
            // This stub drops tailSize, whereas VST.NET keeps it as the processor's TailSize.
            AudioInputCount = audioInputCount;
            AudioOutputCount = audioOutputCount;
        }

        public int AudioInputCount { get; }
        public int AudioOutputCount { get; }
        public double SampleRate { get; set; }
        public int BlockSize { get; set; }

        // The host's audio call; the subclass overrides it.
        public virtual void Process(VstAudioBuffer[] inChannels, VstAudioBuffer[] outChannels) { }
    }
}

namespace Jacobi.Vst.Framework.Common
{
    // Holds the editor's window; Open shows it (no host window to parent it to here).
    public class WinFormsControlWrapper<T> where T : System.Windows.Forms.Control, new()
    {
        public T Instance { get; set; }

        public T SafeInstance
        {
            get
            {
                if (Instance == null)
                {
                    Instance = new T();
                }
                return Instance;
            }
        }

        public System.Drawing.Rectangle Bounds
        {
            get { return SafeInstance.Bounds; }
        }

        public void Open(System.IntPtr hWnd)
        {
            SafeInstance.Show();
        }
    }
}
