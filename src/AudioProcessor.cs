/*
 * Runs a two-in, two-out VST audio processor whose real work is MIDI. Each host call either copies
 * input to output or zeroes the outputs once, then runs a per-block step. That step lets the MIDI
 * processor fill its lists and sends the queued output events to the MIDI out devices and,
 * optionally, the host. It then advances controller fades and repeats kept in SpecialEvents and
 * drains MessageEvents in order, pausing for timed waits. Last, it updates the VU meters and a
 * load figure on the UI thread. The counters ctr and mec bound the loops over SpecialEvents and
 * MessageEvents, so each add or remove on those lists here adjusts the matching counter.
 */
namespace MidiProcessor
{
    using Jacobi.Vst.Core;
    using Jacobi.Vst.Framework;
    using Jacobi.Vst.Framework.Plugin;
    using NAudio.Dsp.Generator;
    using System;
    using System.Diagnostics;

    internal class AudioProcessor : VstPluginAudioProcessorBase
    {
        /// <summary>
        /// Frames left before the message queue is read again; set by a timed event and reduced by
        /// the block length while positive.
        /// </summary>
        public int Waiting;
        /// <summary>
        /// Per-block fade increment, recomputed for each fade on every block in which that fade
        /// runs.
        /// </summary>
        private double Step;
        private Plugin _plugin;
        private MidiProcessor _midiProcessor;
        /// <summary>
        /// The host's MIDI processor, fetched lazily once the host exposes one; output events are
        /// also sent there when the editor's toHost is set.
        /// </summary>
        public IVstMidiProcessor _hostProcessor;
        private IVstHostSequencer _hostSeq;
        /// <summary>
        /// Stopwatch timestamps for the load figure: btime is this block's start, obtime the
        /// previous block's start, and etime is taken when the load is computed.
        /// </summary>
        private long obtime;
        private long btime;
        private long etime;
        public bool Bypass { get; set; }
        public bool OutAudioChannelsCleaned { get; set; }
        /// <summary>
        /// Consecutive blocks without outgoing MIDI, used to let the MIDI meter fall back to zero.
        /// </summary>
        public int empty;
        /// <summary>
        /// Number of blocks in about 35 ms, recomputed every block from SampleRate and BlockSize.
        /// </summary>
        private int maxEmpty;
        /// <summary>
        /// Block counter that sets the audio meter refresh rate; it wraps at 2 * maxEmpty + 1.
        /// </summary>
        private int audioCounter;
        /// <summary>
        /// Construction time; the 15-minute limit in Running and Process is measured from it.
        /// </summary>
        private DateTime rt;
        private Oscillator osc1;
        private Oscillator osc2;
        private Oscillator osc3;
        /// <summary>
        /// Fraction of a frame left over from the last tempo-based wait, added to the next one so
        /// rounding errors do not add up.
        /// </summary>
        private double rest2;
        /// <summary>
        /// Number of SpecialEvents entries the fade loop visits each block, counted from the start
        /// of the list.
        /// </summary>
        public int ctr { get; set; }
        /// <summary>
        /// Number of MessageEvents entries the queue loops visit; kept in step with every add and
        /// remove made here.
        /// </summary>
        public int mec;
        /// <summary>
        /// Message being handled by the queue loops; shadowed inside the MIDI-Out foreach by a
        /// local of the same name.
        /// </summary>
        private VstEvent evt;
        public int LongStep { get; private set; }
        /// <summary>
        /// Blocks between load updates: the post-increment test fires when ticks was 100, so the
        /// load is shown once every 101 blocks.
        /// </summary>
        private int maxticks;
        private int ticks;
        /// <summary>
        /// Event collection handed to the MIDI processor on each block; created once in the
        /// constructor.
        /// </summary>
        private VstEventCollection vec;
        /// <summary>
        /// Absolute peak of each output channel from the last pass-through block, read by the audio
        /// meters.
        /// </summary>
        private float[] peaks = new float[2];

        /// <summary>
        /// Modulo whose result is never negative for a positive d2: MyMod(-3, 10) gives -3 % 10 =
        /// -3, which becomes 7. A zero d2 throws, as C# integer % does.
        /// </summary>
        public int MyMod(int d1, int d2)
        {
            int k = d1 % d2;
            if (k >= 0) return k;
            return k + d2;
        }

        /// <summary>
        /// Sets up two input and two output channels and starts in bypass with default rate and
        /// block size until the host sets its own.
        /// </summary>
        public AudioProcessor(Plugin plugin)
            : base(2, 2, 0)
        {
            this._plugin = plugin;

            // A new instance has no MIDI processor yet, so this branch runs on every construction
            // and also creates the collection used by each block.
            if (_midiProcessor == null)
            {
                this._midiProcessor = plugin.GetInstance<MidiProcessor>();
                vec = new VstEventCollection();
            }

            ctr = 0;
            OutAudioChannelsCleaned = false;

            LongStep = 0;

            // Only a starting value: the buffer overload of Process reloads Bypass from the editor
            // on every call.
            Bypass = true;
            // maxEmpty and the meter timing come from these two values, so they matter until the
            // host sets its own.
            this.SampleRate = 44100.0;
            this.BlockSize = 256;

            // Start of the 15-minute period that Running and Process check.
            rt = DateTime.Now;
        }

        /// <summary>
        /// The host's audio call: runs the block; passes the input through while AudioThru is on,
        /// and while bypassed cleans the outputs once after each Resume.
        /// </summary>
        public override void Process(VstAudioBuffer[] inChannels, VstAudioBuffer[] outChannels)
        {
            // Bypass follows the editor's AudioThru switch again on every block.
            Bypass = !_plugin._pluginEditor.AudioThru;
            // The loop condition is tested before each channel: pass-through blocks always run it,
            // while bypassed blocks run it only while the outputs are not yet cleaned. So the
            // zeroing happens once and later bypassed blocks leave the buffers alone.
            for (int c = 0; c < outChannels.Length && (!Bypass || !OutAudioChannelsCleaned); c++)
            {
                peaks[c] = 0;
                for (int i = 0; i < outChannels[c].SampleCount; i++)
                {
                    // In bypass the output is silence, so the peak for that channel ends at 0 as
                    // well.
                    outChannels[c][i] = Bypass ? 0 : inChannels[c][i];
                    peaks[c] = Math.Max(peaks[c], Math.Abs(outChannels[c][i]));
                }
            }
            // After a bypassed pass the flag stays true and skips the loop on later bypassed
            // blocks; a pass-through block sets it back to false.
            OutAudioChannelsCleaned = Bypass;
            // The block length for the MIDI step is taken from the first output channel.
            Process(outChannels[0].SampleCount);
        }

        /// <summary>
        /// False once the demo's 15 minutes have passed: processing and the MIDI clock stop.
        /// </summary>
        public bool Running
        {
            // When the editor's Mode is false the clock is never consulted, so the property stays
            // true.
            get { return !_plugin._pluginEditor.Mode || (DateTime.Now - rt).TotalMinutes < 15; }
        }

        /// <summary>
        /// Per-block step, with sampleCount as the block length in frames. MIDI-Out must run before
        /// the queue is drained: events queued for output in this block go out at the start of the
        /// next call.
        /// </summary>
        public void Process(int sampleCount)
        {
            // Start of this block's timing, used for the load and, as obtime, for the next block's
            // period.
            btime = Stopwatch.GetTimestamp();
            // Tried on every block until the host returns an instance; once set it is kept.
            if (_hostProcessor == null && _plugin.Host != null)
                _hostProcessor = _plugin.Host.GetInstance<IVstMidiProcessor>();

            // Midi Processor
            if (!_plugin._pluginEditor.Mode || (_plugin._pluginEditor.Mode && (DateTime.Now - rt).TotalMinutes < 15))
            {
                _midiProcessor.Process(vec);
            }
            // Example: 44100 / 256 * 0.035 is about 6.03, so maxEmpty is 6. A large block such as
            // 2048 gives 0.75 and so 0, and then the meters refresh on every block.
            maxEmpty = (int)((SampleRate / BlockSize) * 0.035);
            _midiProcessor.maxEmpty = maxEmpty;
            maxticks = 100;
            // Outgoing events plus at least one open output device light the MIDI meter and
            // restart the quiet count.
            if (_midiProcessor.Events.Count > 0 && _plugin._pluginEditor.GetMidiOutDevice().Count > 0)
            {
                //VU-meter-value in pluginEditor
                _plugin.InvokeOnUI(() => { _plugin._pluginEditor.SetVUMeter(3, 60); });
                empty = 0;

            }
            else
            {
                // With MidiSync off, quiet blocks are counted. With maxEmpty 6, empty reaches 7
                // after seven quiet blocks, so the eighth resets the meter and sets the count back
                // to 1.
                if (!_plugin._pluginEditor.MidiSync.Checked)
                {
                    if (empty > this.maxEmpty)
                    {
                        _plugin.InvokeOnUI(() => { _plugin._pluginEditor.SetVUMeter(3, 0); });
                        empty = 0;
                    }
                    ++empty;
                }
            }
            // The editor's manual tempo is pushed to its BPM display on every block.
            _plugin.InvokeOnUI((int index) => { _plugin._pluginEditor.setBPM(index); }, _plugin._pluginEditor.ManualTempo);
            if (!_plugin._pluginEditor.Mode || (_plugin._pluginEditor.Mode && (DateTime.Now - rt).TotalMinutes < 15))
            {
                #region MIDI-Out
                // Held for the whole send and clear, so the foreach never sees the list change.
                lock (_midiProcessor.Events)
                {
                    if (_midiProcessor != null && _midiProcessor.Events.Count > 0 && _plugin._pluginEditor.GetMidiOutDevice().Count > 0)
                    {
                        foreach (VstEvent evt in _midiProcessor.Events)
                        {
                            switch (evt.EventType)
                            {
                                case VstEventTypes.MidiEvent:
                                    {
                                        VstMidiEvent ev = (VstMidiEvent)evt;
                                        byte[] bytes = ev.MidiData;
                                        foreach (NAudio.Midi.MidiOut device in _plugin._pluginEditor.GetMidiOutDevice())
                                        {
                                            // Every short event is sent as three bytes, so a
                                            // two-byte message still carries its third array byte.
                                            device.Send(bytes[0], bytes[1], bytes[2]);
                                        }
                                        break;
                                    }
                                case VstEventTypes.MidiSysExEvent:
                                    {
                                        VstMidiSysExEvent ev = (VstMidiSysExEvent)evt;
                                        byte[] bytes = ev.SysExData;
                                        foreach (NAudio.Midi.MidiOut device in _plugin._pluginEditor.GetMidiOutDevice())
                                        {
                                            // A system-exclusive event goes out as the whole byte
                                            // array on each device.
                                            device.SendLongMessage(bytes);
                                        }
                                        break;
                                    }
                            }
                        }
                    }

                    // Output events are cleared after sending, under the same lock, so they go out
                    // only once and none that another thread adds meanwhile is lost. Anything added
                    // later in this block is sent on the next call.
                    if (_hostProcessor != null && _plugin._pluginEditor.toHost)
                        _hostProcessor.Process(_midiProcessor.Events);
                    _midiProcessor.Events.Clear();
                }
                #endregion

                #region Neues MIDI-System

                #region Sonderevents
                // Both queues are locked for the rest of the step, MessageEvents first. Any other
                // code that takes both must use the same order, or two threads can block each
                // other.
                lock (_midiProcessor.MessageEvents)
                {
                    lock (_midiProcessor.SpecialEvents)
                    {
                        // The local ctr indexes the list and the field this.ctr is the bound. When
                        // an entry is removed both drop by one, so the entry that moves into the
                        // freed index is visited next.
                        for (int ctr = 0; ctr < this.ctr; ctr++)
                        {
                            MessageItem mi = _midiProcessor.SpecialEvents[ctr];
                            if (mi.Type == (int)MessageTypes.ContController) // Fade overtime
                            {
                                // A controller fade marks its second transform as filtered on
                                // every block it runs.
                                mi.Trans2.Filter = true;
                                // A WaitAfterCounter below WaitAfter means the fade is paused. The
                                // pause ends when the counter reaches zero or less: it is then set
                                // back to WaitAfter, and OldMem is reset so the next value is sent
                                // even if unchanged.
                                if (mi.WaitAfterCounter < mi.WaitAfter)
                                {
                                    if (mi.WaitAfterCounter <= 0)
                                    {
                                        mi.WaitAfterCounter = mi.WaitAfter;
                                        mi.OldMem = -1;
                                    }
                                    else
                                    {
                                        mi.WaitAfterCounter -= sampleCount;
                                    }
                                }
                                else
                                {
                                    // Per-block increment that moves Memory from Param2 toward
                                    // Program over WaitTime samples. Example: Program 127, Param2
                                    // 0, 256 samples, WaitTime 44100 gives about 0.74 per block.
                                    // The block that ends the leg sets Program itself, so the fade
                                    // stops at its end value and does not step past it.
                                    Step = (mi.Program - mi.Param2) * sampleCount * 1.0 / mi.WaitTime;
                                    mi.Memory = mi.Counter <= sampleCount ? mi.Program : mi.Memory + Step;
                                    // Controller message built from Channel as status, Param1 as
                                    // controller number and Memory as value. A negative Memory
                                    // becomes 0 and the fraction is cut off by the byte cast.
                                    byte[] bytes = new byte[] {
                                        mi.Channel,
                                        mi.Param1,
                                        (mi.Memory > 0 ? (byte)mi.Memory : (byte)0),
                                        0
                                    };
                                    // A Counter at or below zero means the current leg is over.
                                    // The last value is sent, and the item is then reset, removed,
                                    // or turned around.
                                    if (mi.Counter <= 0)
                                    {
                                        // Lowering WaitAfterCounter below WaitAfter starts the
                                        // pause that the branch above counts down.
                                        if (mi.WithWaitAfter || mi.WithWaitAfterWholeCycle)
                                        {
                                            mi.WaitAfterCounter -= sampleCount;
                                        }
                                        // Values are sent only when their integer part changes, so
                                        // a slow fade does not repeat the same controller value.
                                        // OldMem -1 forces the next send.
                                        if (mi.OldMem != (int)mi.Memory)
                                        {
                                            // DeltaFrames -10 marks an output that is not delayed.
                                            // Both queue loops send such entries, so fades
                                            // continue during a timed wait.
                                            VstMidiEvent message = new VstMidiEvent(-10, mi.Trans1.Channel[0], 0, bytes, 0, 0);
                                            _midiProcessor.MessageEvents.Add(message);
                                            mec++;
                                            mi.OldMem = (int)mi.Memory;
                                        }
                                        // The next leg starts from Param2 with a full WaitTime.
                                        mi.Counter = mi.WaitTime;
                                        mi.Memory = mi.Param2;
                                        // A one-shot fade ends here: its [R] mark is removed and
                                        // both counters drop so the loop revisits this index.
                                        if (!mi.Cyclic)
                                        {
                                            _plugin.InvokeOnUI((MessageItem msg) => { _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text = _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text.Replace(" [R]", ""); }, mi.Base);
                                            _midiProcessor.SpecialEvents.Remove(mi);
                                            this.ctr--;
                                            ctr--;
                                        }
                                        else if (mi.TwoWay)
                                        {
                                            // For whole-cycle waiting the pause counter is set
                                            // from WaitTime, and the resend is forced.
                                            if (mi.WithWaitAfterWholeCycle)
                                            {
                                                mi.WaitAfterCounter = mi.WaitTime;
                                                mi.OldMem = -1;
                                            }
                                            // Start and end are swapped, so the next leg fades
                                            // back the way it came.
                                            byte buf = mi.Param2;
                                            mi.Param2 = mi.Program;
                                            mi.Program = buf;
                                        }
                                        // Memory restarts from Param2, which is the swapped start
                                        // on a two-way fade.
                                        mi.Memory = mi.Param2;
                                        if (!mi.TwoWay)
                                        {
                                            // A one-way fade sends its first value again even if
                                            // it matches the last value sent.
                                            mi.OldMem = -1;
                                        }
                                    }
                                    else
                                    {
                                        // Mid-leg the value is sent when it changed, and the
                                        // remaining frames are counted down by the block length.
                                        if (mi.OldMem != (int)mi.Memory)
                                        {
                                            VstMidiEvent message = new VstMidiEvent(-10, mi.Trans1.Channel[0], 0, bytes, 0, 0);
                                            _midiProcessor.MessageEvents.Add(message);
                                            mec++;
                                            mi.OldMem = (int)mi.Memory;
                                        }
                                        mi.Counter -= sampleCount;
                                    }
                                }
                            }
                            else if (mi.Type == (int)MessageTypes.Transform) // Transformation
                            {
                                // Whether the transformation was active or not, it ends up in
                                // Transformations once, at the end of the list. Its label ends up
                                // with a single [R], and the special event is used up.
                                if (_plugin._midiProcessor.Transformations.Contains(mi.Base)) // Wenn schon transformation, dann undo
                                {
                                    _plugin._midiProcessor.Transformations.Remove(mi.Base);
                                    _plugin.InvokeOnUI((MessageItem msg) => { _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text = _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text.Replace(" [R]", ""); }, mi.Base);
                                }
                                _plugin._midiProcessor.Transformations.Add(mi.Base);
                                _plugin.InvokeOnUI((MessageItem msg) => { _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text += " [R]"; }, mi.Base);
                                _midiProcessor.SpecialEvents.Remove(mi);
                                ctr--;
                                this.ctr--;
                            }
                        }
                #endregion

                    #region Normale Events + Sonderevents
                    // The queue is only read when no timed wait is pending.
                    if (Waiting <= 0)
                    {
                        // The loop always reads the head at index 0. Each branch removes that head
                        // and lowers both mec and ctr, so the loop goes on until mec reaches zero
                        // or a timed event breaks out.
                        for (int ctr = 0; ctr < this.mec; ctr++)
                        {
                            evt = _midiProcessor.MessageEvents[0];
                            // Starts a repeat step. The special item tied to this event is found,
                            // and the event is dropped from the queue.
                            if (evt.DeltaFrames == -1) // Repeat Step 
                            {
                                MessageItem mi = null;
                                foreach (MessageItem x in _midiProcessor.SpecialEvents)
                                {
                                    if (x.Event == evt)
                                    {
                                        mi = x;
                                        break;
                                    }
                                }
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;

                                // falls schon vorhanden, dann weg machen

                                if (_midiProcessor.SpecialEvents.Find(m => (m.Base == mi.Base && m.Trans1.Filter)) != null)
                                    _midiProcessor.SpecialEvents.Remove(mi);
                                else
                                {
                                    // The item is marked active, and the fade loop's range grows
                                    // by one to take it in.
                                    mi.Trans1.Filter = true;
                                    this.ctr++;
                                    // The label is checked first so a second [R] is never
                                    // appended.
                                    if (!_plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(mi.Base)].Text.Contains(" [R]"))
                                    {
                                        _plugin.InvokeOnUI((MessageItem msg) => { _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text += " [R]"; }, mi.Base);
                                    }

                                }
                            }
                            else if (evt.DeltaFrames > 0) // Zeitabhängige Events
                            {
                                VstMidiEvent ev = (VstMidiEvent)evt;
                                // With NoteOffset 1 the wait is DeltaFrames plus a variable's
                                // value times Param in milliseconds. Example: DeltaFrames 100,
                                // value 2, Param 10 gives 20 ms, or 882 frames at 44100 Hz, so 982
                                // frames. NoteLength picks the variable, counted from 1.
                                int length2 = (ev.NoteLength == 0 ? Math.Max(1, evt.DeltaFrames) : (int)Math.Max(1, evt.DeltaFrames + _plugin._pluginEditor.variables()[ev.NoteLength - 1].Value * ev.Param * this.SampleRate / 1000));
                                // Tempo-based wait: Detune / NoteOffVelocity beats at the current
                                // BPM, times 60 seconds, in frames. Example: 1 / 4 at 120 BPM gives
                                // 125 ms, 5512.5 frames at 44100 Hz.
                                double length = ev.Detune * 1.0 / ev.NoteOffVelocity / _plugin._pluginEditor.getBPM() * 60 * this.SampleRate + rest2;
                                // Example: 5512.5 frames keep 0.5 for the next wait, so two such
                                // waits add up to 11025 frames.
                                rest2 = length - (int)length;
                                // At least one frame, as length2: the loop stops below, and with
                                // no wait pending the rest of the queue would be cleared.
                                Waiting = ev.NoteOffset == 1 ? length2 : Math.Max(1, (int)length);
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                                // Leaving the loop keeps the rest of the queue for the block in
                                // which Waiting runs out.
                                break;
                            }
                            else if (evt.DeltaFrames == -2) // repeat
                            {
                                // A repeat marker takes in one more special item and marks that
                                // item, the last one in range, as cyclic.
                                this.ctr++;
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                                _midiProcessor.SpecialEvents[this.ctr - 1].Cyclic = true;
                            }
                            else if (evt.DeltaFrames == -3) // Stop Cyclic Repetition (with _counter)
                            {
                                // Stop by counter: for each message to stop, an active
                                // transformation is undone and its [R] removed. Otherwise only the
                                // first cyclic special item with that base is removed.
                                MessageItem mi = null;
                                foreach (MessageItem x in _midiProcessor.SpecialEvents)
                                {
                                    if (x.Event == evt)
                                    {
                                        mi = x;
                                        break;
                                    }
                                }
                                _midiProcessor.SpecialEvents.Remove(mi);

                                foreach (MessageItem item in mi.Base.MessagesToStop)
                                {
                                    if (_plugin._midiProcessor.Transformations.Contains(item))
                                    {
                                        _plugin._midiProcessor.Transformations.Remove(item);
                                        _plugin.InvokeOnUI((MessageItem msg) => { _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text = _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text.Replace(" [R]", ""); }, item);
                                    }
                                    else
                                    {
                                        for (int i = 0; i < _midiProcessor.SpecialEvents.Count; i++)
                                        {
                                            if (_midiProcessor.SpecialEvents[i].Base == item && _midiProcessor.SpecialEvents[i].Cyclic)
                                            {
                                                _midiProcessor.SpecialEvents.RemoveAt(i);
                                                this.ctr--;
                                                break;
                                            }
                                        }
                                    }
                                }
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                            }
                            else if (evt.DeltaFrames == -4) // Stop cyclic repetition (with foot-switch)
                            {
                                // Stop by foot-switch: the special item behind this event is
                                // removed. The first active repeat of each message to stop is then
                                // ended and its label cleared.
                                MessageItem mi = null;
                                foreach (MessageItem x in _midiProcessor.SpecialEvents)
                                {
                                    if (x.Event == evt)
                                    {
                                        mi = x;
                                        break;
                                    }
                                }
                                _midiProcessor.SpecialEvents.Remove(mi);

                                foreach (MessageItem item in mi.Base.MessagesToStop)
                                {
                                    for (int i = 0; i < _plugin._midiProcessor.SpecialEvents.Count; i++)
                                    {
                                        if (_plugin._midiProcessor.SpecialEvents[i].Base == item &&
                                            _plugin._midiProcessor.SpecialEvents[i].Trans1.Filter)
                                        {
                                            // The stopped repeat's queued event is dropped too, so
                                            // it cannot fire after the stop. Such a repeat has not
                                            // started, so only a running one counts in this.ctr.
                                            if (_plugin._midiProcessor.MessageEvents.Contains(_plugin._midiProcessor.SpecialEvents[i].Event))
                                            {
                                                _plugin._midiProcessor.MessageEvents.Remove(_plugin._midiProcessor.SpecialEvents[i].Event);
                                                mec--;
                                            }
                                            else
                                            {
                                                this.ctr--;
                                            }
                                            _midiProcessor.SpecialEvents.RemoveAt(i);
                                            _plugin.InvokeOnUI((MessageItem msg) => { _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text = _plugin._pluginEditor.listView.Items[_plugin._pluginEditor.mList.IndexOf(msg)].Text.Replace(" [R]", ""); }, item);
                                            break;
                                        }
                                    }
                                }
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                            }
                            else if (evt.DeltaFrames == -5) // Changing Variable-value
                            {
                                // Variable change. NoteLength is the number of variables,
                                // MidiDataEx[0] to MidiDataEx[NoteLength - 1] are their indexes,
                                // and MidiDataEx[NoteLength] is the argument. NoteOffset chooses
                                // set, increase or decrease, and each variable's Type chooses
                                // clamp, wrap or ping-pong.
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                                VstMidiEvent ev = (VstMidiEvent)evt;
                                for (int reg = 0; reg < ev.NoteLength; reg++)
                                {
                                    // Read for each variable, as a ping-pong step reduces it.
                                    int arg = ev.MidiDataEx[ev.NoteLength];
                                    Var var = _plugin._pluginEditor.variables()[ev.MidiDataEx[reg]];
                                    switch (ev.NoteOffset)
                                    {
                                        case 0:
                                            // Setting clamps to the bounds: an argument of 200
                                            // with UBound 127 gives 127.
                                            if (arg >= var.UBound)
                                            {
                                                var.Value = var.UBound;
                                            }
                                            else if (arg <= var.LBound)
                                            {
                                                var.Value = var.LBound;
                                            }
                                            else
                                            {
                                                var.Value = arg;
                                            }
                                            break;
                                        case 1:
                                            switch (var.Type)
                                            {
                                                case 0:
                                                    // Clamped increase: the value stops at UBound.
                                                    var.Value = Math.Min(var.Value + arg, var.UBound);
                                                    break;
                                                case 1:
                                                    // Wrapping increase. Example: LBound 0, UBound 9,
                                                    // Value 8 and arg 5 give (8 + 5) % 10 = 3.
                                                    var.Value = (var.Value + arg - var.LBound) % (var.UBound - var.LBound + 1) + var.LBound;
                                                    break;
                                                case 2:
                                                    int prev = var.Value;
                                                    // period is zero when UBound equals LBound, so arg %=
                                                    // period needs a variable with a non-empty range.
                                                    int period = 2 * (var.UBound - var.LBound);
                                                    arg %= period;
                                                    int bufup = var.Up ? 1 : -1;
                                                    int buf = var.Value + bufup * arg - var.LBound;
                                                    // Triangle (ping-pong) wrap between LBound and
                                                    // UBound, repeating every period. Example: LBound 0,
                                                    // UBound 4 gives period 8. With Value 3, moving up
                                                    // and arg 3, buf is 6 and the result is 4 * |0.25 *
                                                    // (6 - 8)| = 2, so the value bounces off 4 back down
                                                    // to 2.
                                                    var.Value = (int)(var.LBound + period / 2 * Math.Abs(2.0 / period * (buf - period * Math.Floor(buf * 1.0 / period + 0.5))));
                                                    // The direction flips down when the raw step lands
                                                    // from UBound up to, but not including, one period's
                                                    // reflection. In the example above, 3 + 3 = 6 lies
                                                    // in [4, 8), so Up becomes false. The mirror test
                                                    // below flips it back up at LBound.
                                                    if (prev + bufup * arg >= var.UBound && prev + bufup * arg < 2 * var.UBound - var.LBound)
                                                    {
                                                        var.Up = false;
                                                    }
                                                    else if (prev + bufup * arg <= var.LBound && prev + bufup * arg > 2 * var.LBound - var.UBound)
                                                    {
                                                        var.Up = true;
                                                    }
                                                    break;
                                                default:
                                                    break;
                                            }
                                            break;
                                        case 2:
                                            switch (var.Type)
                                            {
                                                case 0:
                                                    // Clamped decrease: the value stops at LBound.
                                                    var.Value = Math.Max(var.Value - arg, var.LBound);
                                                    break;
                                                case 1:
                                                    // MyMod keeps the wrap in range below LBound.
                                                    // Example: LBound 0, UBound 9, Value 2 and arg 5
                                                    // give MyMod(-3, 10) = 7.
                                                    var.Value = Math.Abs(MyMod(var.Value - arg - var.LBound, var.UBound - var.LBound + 1)) + var.LBound;
                                                    break;
                                                case 2:
                                                    // NoteOffVelocity 1 forces the step downward.
                                                    // Otherwise the same triangle step as the increase
                                                    // case runs, with its direction taken from var.Up.
                                                    if (ev.NoteOffVelocity == 1)
                                                    {
                                                        var.Up = false;
                                                    }
                                                    int prev = var.Value;
                                                    int period = 2 * (var.UBound - var.LBound);
                                                    arg %= period;
                                                    int bufup = var.Up ? 1 : -1;
                                                    int buf = var.Value + bufup * arg - var.LBound;
                                                    var.Value = (int)(var.LBound + period / 2 * Math.Abs(2.0 / period * (buf - period * Math.Floor(buf * 1.0 / period + 0.5))));
                                                    if (prev + bufup * arg >= var.UBound && prev + bufup * arg < 2 * var.UBound - var.LBound)
                                                    {
                                                        var.Up = false;
                                                    }
                                                    else if (prev + bufup * arg <= var.LBound && prev + bufup * arg > 2 * var.LBound - var.UBound)
                                                    {
                                                        var.Up = true;
                                                    }
                                                    break;
                                                default:
                                                    break;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // The editor's variable display is refreshed for each variable
                                    // changed, with the index passed by value to the UI call.
                                    _plugin.InvokeOnUI((int index) => { _plugin._pluginEditor.WVar.Refresh(ev.MidiDataEx[index]); }, reg);
                                }
                            }
                            else
                            {
                                // Remaining events, such as -10 outputs and -20 or -21 dynamic
                                // messages, are sent only if they carry data. They are removed
                                // from the queue either way.
                                if (((evt.EventType == VstEventTypes.MidiEvent && ((VstMidiEvent)evt).MidiData != null) ||
                                (((VstMidiEvent)evt).MidiDataEx != null || evt.EventType != VstEventTypes.MidiEvent)))
                                {
                                    // NoteOffset holds bit flags, each choosing a variable instead
                                    // of a fixed byte. Example: flags 5 take byte 2 from a
                                    // variable, leave 1 after % 4, keep byte 1 fixed and take the
                                    // status byte from a variable.
                                    int variableFlags = ((VstMidiEvent)evt).NoteOffset;
                                    if (evt.DeltaFrames == -20) // Dynamic Messages
                                    {
                                        if (variableFlags / 4 > 0)
                                        {
                                            ((VstMidiEvent)evt).MidiData[2] = (byte)(_plugin._pluginEditor.variables()[((VstMidiEvent)evt).MidiDataEx[2]].Value + ((VstMidiEvent)evt).MidiDataEx[6]);
                                            variableFlags %= 4;
                                        }
                                        else
                                        { ((VstMidiEvent)evt).MidiData[2] = (byte)((VstMidiEvent)evt).MidiDataEx[2]; }
                                        if (variableFlags / 2 > 0)
                                        {
                                            ((VstMidiEvent)evt).MidiData[1] = (byte)(_plugin._pluginEditor.variables()[((VstMidiEvent)evt).MidiDataEx[1]].Value + ((VstMidiEvent)evt).MidiDataEx[5]);
                                            variableFlags %= 2;
                                        }
                                        else
                                        { ((VstMidiEvent)evt).MidiData[1] = (byte)((VstMidiEvent)evt).MidiDataEx[1]; }
                                        if (variableFlags > 0)
                                        {
                                            int statusKind = Math.Max(0, (int)(((VstMidiEvent)evt).NoteOffVelocity));
                                            ((VstMidiEvent)evt).MidiData[0] = (byte)(Math.Min(15, _plugin._pluginEditor.variables()[((VstMidiEvent)evt).MidiDataEx[0]].Value + ((VstMidiEvent)evt).MidiDataEx[4]) + ((statusKind + 8) << 4));
                                        }
                                        else
                                        { ((VstMidiEvent)evt).MidiData[0] = (byte)((VstMidiEvent)evt).MidiDataEx[0]; }
                                    }
                                    else if (evt.DeltaFrames == -21) // Switched Dynamic Messages
                                    {
                                        // Same as -20 but with the first two flags swapped: 4 now
                                        // selects byte 1 and 2 selects byte 2.
                                        if (variableFlags / 4 > 0)
                                        {
                                            ((VstMidiEvent)evt).MidiData[1] = (byte)(_plugin._pluginEditor.variables()[((VstMidiEvent)evt).MidiDataEx[1]].Value + ((VstMidiEvent)evt).MidiDataEx[5]);
                                            variableFlags %= 4;
                                        }
                                        else
                                        { ((VstMidiEvent)evt).MidiData[1] = (byte)((VstMidiEvent)evt).MidiDataEx[1]; }
                                        if (variableFlags / 2 > 0)
                                        {
                                            ((VstMidiEvent)evt).MidiData[2] = (byte)(_plugin._pluginEditor.variables()[((VstMidiEvent)evt).MidiDataEx[2]].Value + ((VstMidiEvent)evt).MidiDataEx[6]);
                                            variableFlags %= 2;
                                        }
                                        else
                                        { ((VstMidiEvent)evt).MidiData[2] = (byte)((VstMidiEvent)evt).MidiDataEx[2]; }
                                        if (variableFlags > 0)
                                        {
                                            int statusKind = Math.Max(0, (int)(((VstMidiEvent)evt).NoteOffVelocity));
                                            ((VstMidiEvent)evt).MidiData[0] = (byte)((Math.Min(15, _plugin._pluginEditor.variables()[((VstMidiEvent)evt).MidiDataEx[0]].Value + ((VstMidiEvent)evt).MidiDataEx[4]) + ((statusKind + 8) << 4)));
                                        }
                                        else
                                        { ((VstMidiEvent)evt).MidiData[0] = (byte)((VstMidiEvent)evt).MidiDataEx[0]; }
                                    }
                                    // NoteLength 5 or 0 puts the event in the output list, which
                                    // the next call sends. Other events go back into the list that
                                    // the MIDI inputs fill.
                                    if (((VstMidiEvent)evt).NoteLength == 5 || ((VstMidiEvent)evt).NoteLength == 0)
                                    {
                                        _midiProcessor.Events.Add(evt);
                                    }
                                    else
                                    {
                                        // The MIDI inputs add to this list from their own thread.
                                        lock (_midiProcessor.eventsFromMidiIn)
                                        {
                                            _midiProcessor.eventsFromMidiIn.Add(evt);
                                        }
                                    }
                                }
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                            }
                        }
                    }
                    #endregion

                    #region Wartende Events senden
                    // The wait is counted down on every block in which it is pending, including
                    // the block that started it.
                    if (Waiting > 0)
                    {
                        Waiting -= sampleCount;

                        // During a wait only -10 outputs are sent; other queued messages keep
                        // their place until the wait is over.
                        for (int ctr = 0; ctr < this.mec; ctr++)
                        {
                            evt = _midiProcessor.MessageEvents[ctr];
                            if (evt.DeltaFrames == -10)
                            {
                                if ((evt.EventType == VstEventTypes.MidiEvent && ((VstMidiEvent)evt).MidiData != null) ||
                                    (evt.EventType != VstEventTypes.MidiEvent))
                                {
                                    if (((VstMidiEvent)evt).NoteLength == 5 || ((VstMidiEvent)evt).NoteLength == 0)
                                    {
                                        _midiProcessor.Events.Add(evt);
                                    }
                                    else
                                    {
                                        // The MIDI inputs add to this list from their own thread.
                                        lock (_midiProcessor.eventsFromMidiIn)
                                        {
                                            _midiProcessor.eventsFromMidiIn.Add(evt);
                                        }
                                    }
                                }
                                _midiProcessor.MessageEvents.Remove(evt);
                                mec--;
                                ctr--;
                            }
                        }
                    }
                    else
                    {
                        // With no wait pending after the drain, the queue is emptied. With
                        // SceneCycle checked, the editor's SendEnabled runs on each such block.
                        _midiProcessor.MessageEvents.Clear();
                        if (_plugin._pluginEditor.SceneCycle.Checked) { _plugin._pluginEditor.SendEnabled(); }
                    }
                    #endregion
                    }
                }
            #endregion
            }

            // audioCounter reaches 2 * maxEmpty once every 2 * maxEmpty + 1 blocks. With maxEmpty
            // 6 that is every 13 blocks, about 75 ms at 44100 Hz and 256 frames. In bypass both
            // audio meters drop to zero at that rate.
            if (audioCounter >= 2 * maxEmpty && Bypass)
            {
                _plugin.InvokeOnUI(() => { _plugin._pluginEditor.SetVUMeter(5, 0); });
                _plugin.InvokeOnUI(() => { _plugin._pluginEditor.SetVUMeter(4, 0); });
                audioCounter = 0;
            }

            if (!Bypass)
            {
                // While passing audio, the meters get the latest peaks at that same rate.
                if (audioCounter >= 2 * maxEmpty)
                {
                    // The meters show each channel's peak of the block that the host passed.
                    int left = (int)(peaks[0] * 100), right = (int)(peaks[1] * 100);
                    _plugin.InvokeOnUI(() => { _plugin._pluginEditor.SetVUMeter(4, left); });
                    _plugin.InvokeOnUI(() => { _plugin._pluginEditor.SetVUMeter(5, right); });
                    audioCounter = 0;
                }
                OutAudioChannelsCleaned = false;
            }
            ++audioCounter;
            // The wrap keeps audioCounter between 0 and 2 * maxEmpty, so the refresh tests above
            // fire once per cycle.
            audioCounter = audioCounter % (2 * maxEmpty + 1);

            if (ticks++ == maxticks)
            {
                etime = Stopwatch.GetTimestamp();

                // Load is this block's processing time plus the span the MIDI processor measured,
                // divided by the time since the previous block started. Example: 0.5 ms of work in
                // a 5.8 ms period gives about 0.086.
                double load = 1.0 * ((etime - btime) + (_midiProcessor.etime - _midiProcessor.btime)) / (btime - obtime);
                _plugin.InvokeOnUI((double index) => { _plugin._pluginEditor.SetLoad(index); }, load);
                ticks = 0;
            }

            // This block's start becomes the previous start that the next block's period is
            // measured from.
            obtime = btime;
        }
    }
}
