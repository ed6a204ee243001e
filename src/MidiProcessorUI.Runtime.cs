/*
 * Runs the window's side of the MIDI processor. It opens the checked MIDI inputs and feeds their
 * messages to the processor, and it runs processing blocks against a wall clock when no host does.
 * It also sends MIDI clock to the open outputs and turns messages into VST events queued on the
 * processor. PutMessageItemInQueue and ClearQueuesMethod share the processor's MessageEvents and
 * SpecialEvents and the audio processor's mec and ctr counters, and both take the MessageEvents
 * lock before the SpecialEvents lock. The list view mirrors mList through FillList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Framework;
using Lanvero.Controls;
using Microsoft.Win32;
using NAudio.Midi;

namespace MidiProcessor
{
    internal partial class MidiProcessorUI
    {
        public Plugin _plugin;
        /// <summary>
        /// The same list object as _plugin.mList, so edits here are seen by the plug-in, and
        /// ReadSettings refills it in place.
        /// </summary>
        public List<MessageItem> mList;
        public List<Var> variables = new List<Var>();
        public List<GroupItem> groups = new List<GroupItem>();
        public Triggers TriggersList = new Triggers();
        public TriggersState TStates = new TriggersState();
        public WatchVar WVar;
        public List<PresetItem> PresetsList = new List<PresetItem>();
        /// <summary>
        /// Device indexes of the open inputs; mins[k] is the device behind MidiInDevice[k], and
        /// both lists change together at the same position.
        /// </summary>
        public List<int> mins = new List<int>();
        public List<int> mouts = new List<int>();
        public List<MidiIn> MidiInDevice = new List<MidiIn>();
        public List<MidiOut> MidiOutDevice = new List<MidiOut>();
        public double bpm = 120;
        public bool Mode, TurnOnCPULoad, ManualSendOnTheEnd, SendEnabledOnly;
        public int linkedCounter, CurrentMessage;
        public int PrevSceneController, NextSceneController, SceneNoController, PrevSceneChannel, NextSceneChannel,
            SceneNoChannel, PrevSceneStatus, NextSceneStatus, SceneNoStatus, PrevController, NextController,
            MessageNoController, PrevChannel, NextChannel, MessageNoChannel, ClearEventsController, SendAllController,
            SendEnabledController, ClearEventsChannel, SendAllChannel, SendEnabledChannel, PrevStatus, NextStatus,
            MessageNoStatus, ClearEventsStatus, SendAllStatus, SendEnabledStatus;
        /// <summary>
        /// True when the window built its own Plugin; only then does it run the processing blocks
        /// itself.
        /// </summary>
        private bool standalone;
        /// <summary>
        /// blockClock measures time since StartTimers and blocksDone counts the blocks run since
        /// then; MidiTimer_Elapsed compares them to find how far processing lags. blockClock is
        /// also the lock object that keeps timer callbacks from overlapping.
        /// </summary>
        private Stopwatch blockClock = new Stopwatch();
        private long blocksDone;
        /// <summary>
        /// Counts hrTimer ticks; every second one sends a clock byte.
        /// </summary>
        private int clockTicks;
        /// <summary>
        /// Fields that UpdateItems never copies from one linked message to another.
        /// </summary>
        private static readonly string[] OwnFields = { "Name", "Description", "Enabled", "Linked", "LinkNum", "Base", "Event", "Groups" };

        /// <summary>
        /// The standalone window builds its own Plugin (and so its editor and processors).
        /// </summary>
        public MidiProcessorUI() : this(null)
        {
        }

        /// <summary>
        /// The hosted plug-in builds its window with itself; the handle is made at once, so that
        /// InvokeOnUI works before the host opens the editor.
        /// </summary>
        public MidiProcessorUI(Plugin plugin)
        {
            InitializeComponent();
            WVar = new WatchVar(this);
            // Item i of each list box is device i, so a list index can be passed straight to
            // MidiIn or MidiOut.
            for (int i = 0; i < MidiIn.NumberOfDevices; i++)
                inListBox.Items.Add(MidiIn.DeviceInfo(i).ProductName);
            for (int i = 0; i < MidiOut.NumberOfDevices; i++)
                outListBox.Items.Add(MidiOut.DeviceInfo(i).ProductName);
            hrTimer.Tick += hrTimer_Tick;
            MidiTimer.Elapsed += MidiTimer_Elapsed;
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            standalone = plugin == null;
            // The Plugin gets this window in both modes, so mList can only be taken after this
            // line.
            _plugin = plugin ?? new Plugin(this);
            mList = _plugin.mList;
            SetTempo(bpm);
            // CreateHandle raises OnHandleCreated, which starts the timers without waiting for the
            // window to be shown.
            if (!standalone)
                CreateHandle();
        }

        public bool fromHost { get { return fromHostBox.Checked; } set { fromHostBox.Checked = value; } }
        public bool toHost { get { return toHostBox.Checked; } set { toHostBox.Checked = value; } }
        public bool AudioThru { get { return audioThruBox.Checked; } set { audioThruBox.Checked = value; } }
        public bool MinimizeToTray { get { return trayBox.Checked; } set { trayBox.Checked = value; } }
        public bool StartMinimized { get { return startMinimizedBox.Checked; } set { startMinimizedBox.Checked = value; } }
        public bool SetTempoManually { get { return tempoManuallyBox.Checked; } set { tempoManuallyBox.Checked = value; } }
        public int ManualTempo { get { return (int)tempoBox.Value; } set { tempoBox.Value = value; } }
        public bool Filter { get { return filterRadio.Checked; } set { filterRadio.Checked = value; } }
        public ComboBox PresetsCombo { get { return comboBox5; } }
        public ListView listView { get { return MapListVw; } }
        public CustomComboBox MidiInList { get { return comboBox2; } }
        public CustomComboBox MidiOutList { get { return comboBox1; } }
        public CustomComboBox MidiOutChannelsList { get { return customComboBox1; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            StartTimers();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Runs before base.OnLoad, so the rows exist before any Load handler sees the list.
            FillList(false);
            base.OnLoad(e);
        }

        /// <summary>
        /// The clock always runs; the blocks run here only when no host runs them.
        /// </summary>
        private void StartTimers()
        {
            hrTimer.Start();
            if (standalone)
            {
                // Zeroing the count together with the clock makes a restart, such as after resume,
                // count from now instead of running every block missed while stopped.
                blocksDone = 0;
                blockClock.Restart();
                // One timer period per block: for example, 512 samples at 44100 Hz is about 11.6
                // ms. The period only wakes the catch-up loop, so a late tick loses no blocks.
                MidiTimer.Interval = 1000.0 * _plugin._audioProcessor.BlockSize / _plugin._audioProcessor.SampleRate;
                MidiTimer.Start();
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                MidiTimer.Stop();
                hrTimer.Stop();
            }
            else if (e.Mode == PowerModes.Resume)
            {
                StartTimers();
            }
        }

        /// <summary>
        /// Runs as many blocks as the time since the start asks for, off the UI thread.
        /// </summary>
        private void MidiTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers callbacks run on pool threads and can overlap; a tick that finds the
            // previous one still working returns and leaves the work to that loop.
            if (!Monitor.TryEnter(blockClock))
                return;
            try
            {
                AudioProcessDelegate process = _plugin._audioProcessor.Process;
                int blockSize = _plugin._audioProcessor.BlockSize;
                // Runs blocks until the samples processed cover the elapsed time. At 512 samples
                // and 44100 Hz, 0.05 s is 2205 samples, so blocks 0 to 4 run and blocksDone ends
                // at 5, because 2560 is not below 2205.
                while (blocksDone * blockSize < blockClock.Elapsed.TotalSeconds * _plugin._audioProcessor.SampleRate)
                {
                    process(blockSize);
                    blocksDone++;
                }
            }
            finally
            {
                Monitor.Exit(blockClock);
            }
        }

        /// <summary>
        /// SetTempo gives the clock half a beat, so every second of its 24 ticks is one MIDI clock
        /// (24 a beat); it stops with processing when the demo time is over.
        /// </summary>
        private void hrTimer_Tick(object sender, EventArgs e)
        {
            // 0xF8 is the MIDI timing clock byte; the pre-increment makes ticks 2, 4, 6 and so on
            // send.
            if (++clockTicks % 2 == 0 && MidiSync.Checked && _plugin._audioProcessor.Running)
            {
                // Iterates a copy, so a change to MidiOutDevice during the loop doesn't break the
                // enumeration.
                foreach (MidiOut m in MidiOutDevice.ToArray())
                    m.Send(0xF8, 0, 0);
            }
        }

        //Change Selected Input device
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The index is the device number; nothing happens while no item is selected.
            int index = inListBox.SelectedIndex;
            if (index < 0)
                return;
            // A device is opened only when its item is checked and not already in mins, so it is
            // never opened twice.
            if (inListBox.GetItemChecked(index) && !mins.Contains(index))
            {
                try
                {
                    MidiIn midiIn = new MidiIn(index);
                    midiIn.MessageReceived += midiIn_MessageReceived;
                    midiIn.Start();
                    MidiInDevice.Add(midiIn);
                    mins.Add(index);
                }
                catch (NAudio.MmException)
                {
                    // The driver refuses a device that is already in use; the item stays checked,
                    // but nothing is added to mins or MidiInDevice.
                    MessageBox.Show("Device " + MidiIn.DeviceInfo(index).ProductName + " has been already allocated.",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else if (!inListBox.GetItemChecked(index) && mins.Contains(index))
            {
                // k is the shared position in mins and MidiInDevice; removing both at k keeps the
                // lists parallel.
                int k = mins.IndexOf(index);
                MidiInDevice[k].Stop();
                MidiInDevice[k].Close();
                MidiInDevice.RemoveAt(k);
                mins.RemoveAt(k);
            }
            comboBox2_TextChanged(sender, e);
            // Clearing the selection lets the same item raise this handler again; ReadDevices
            // relies on that when it selects each item in turn.
            inListBox.SetSelected(index, false);
        }

        private void midiIn_MessageReceived(object sender, MidiInMessageEventArgs e)
        {
            // RawMessage packs the status in the low byte, then data 1 and data 2: 0x7F3C90 gives
            // 0x90, 0x3C, 0x7F.
            byte[] data = { (byte)e.RawMessage, (byte)(e.RawMessage >> 8), (byte)(e.RawMessage >> 16) };
            VstEventCollection events = _plugin._midiProcessor.eventsFromMidiIn;
            // The input callback can arrive on another thread than the one that reads this
            // collection, hence the lock.
            lock (events)
            {
                events.Add(new VstMidiEvent(0, 0, 0, data, 0, 0));
            }
        }

        private void addToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A new message goes at the first selected row, or after the last row when nothing is
            // selected.
            int position = MapListVw.SelectedIndices.Count == 0 ? MapListVw.Items.Count : MapListVw.SelectedIndices[0];
            new Type(this, position).ShowDialog(this);
        }

        /// <summary>
        /// Shows mList; with keepSelection the selection stays where it was.
        /// </summary>
        public void FillList(bool keepSelection)
        {
            // The index is taken before Clear, which drops the selection.
            int selected = MapListVw.SelectedIndices.Count > 0 ? MapListVw.SelectedIndices[0] : -1;
            MapListVw.BeginUpdate();
            MapListVw.Items.Clear();
            foreach (MessageItem mi in mList)
            {
                ListViewItem item = new ListViewItem(new[] { mi.Name, mi.Description });
                // Tag leads each row back to its MessageItem; row order equals mList order.
                item.Tag = mi;
                item.Checked = mi.Enabled;
                MapListVw.Items.Add(item);
            }
            // The range check covers a list that has shrunk since the selection was taken.
            if (keepSelection && selected >= 0 && selected < MapListVw.Items.Count)
                MapListVw.Items[selected].Selected = true;
            MapListVw.EndUpdate();
        }

        /// <summary>
        /// Carries an edited message's content to the messages linked with it; each keeps its own
        /// name, description, state and link.
        /// </summary>
        public void UpdateItems(MessageItem mItem)
        {
            foreach (MessageItem twin in mList)
            {
                // Twins are messages whose Linked refers to the same object as the edited
                // message's Linked.
                if (twin == mItem || twin.Linked != mItem.Linked)
                    continue;
                // Each public field not in OwnFields is copied by assignment, so fields of
                // reference type end up shared by the twins rather than duplicated.
                foreach (FieldInfo field in typeof(MessageItem).GetFields())
                {
                    if (!OwnFields.Contains(field.Name))
                        field.SetValue(twin, field.GetValue(mItem));
                }
            }
        }

        /// <summary>
        /// Turns a message into the events AudioProcessor.Process consumes, at the end of the queue
        /// or at its front. Fades, transformations and stops also get their entry in SpecialEvents,
        /// in the same order as their markers.
        /// </summary>
        public void PutMessageItemInQueue(MessageItem mi, bool onTheEnd)
        {
            MidiProcessor mp = _plugin._midiProcessor;
            List<VstEvent> events = new List<VstEvent>();
            List<MessageItem> specials = new List<MessageItem>();
            AddEvents(mi, events, specials);
            // The lock order matches ClearQueuesMethod, MessageEvents then SpecialEvents, so these
            // two never each hold one lock while waiting for the other.
            lock (mp.MessageEvents)
            {
                lock (mp.SpecialEvents)
                {
                    // Inserting at i rather than 0 keeps the message's own order at the front:
                    // events A and B put before queue X give A, B, X.
                    for (int i = 0; i < events.Count; i++)
                    {
                        if (onTheEnd)
                            mp.MessageEvents.Add(events[i]);
                        else
                            mp.MessageEvents.Insert(i, events[i]);
                    }
                    for (int i = 0; i < specials.Count; i++)
                    {
                        if (onTheEnd)
                            mp.SpecialEvents.Add(specials[i]);
                        else
                            mp.SpecialEvents.Insert(_plugin._audioProcessor.ctr + i, specials[i]);
                    }
                    // mec grows by every event added, markers and waits included.
                    _plugin._audioProcessor.mec += events.Count;
                }
            }
        }

        private void AddEvents(MessageItem mi, List<VstEvent> events, List<MessageItem> specials)
        {
            // The first entry of Trans1.Channel is the destination; only the Variable case reads
            // the whole list, as variable indexes.
            int destination = mi.Trans1.Channel[0];
            // Low nibble of the stored status byte: 0xB3 gives channel 3.
            int channel = mi.Channel & 0x0F;
            switch ((MessageTypes)mi.Type)
            {
                case MessageTypes.Note:
                case MessageTypes.AnyMM:
                    events.Add(ChannelEvent(mi, destination));
                    break;
                case MessageTypes.BankProgramChange:
                    if (mi.BankChangeState)
                    {
                        // Controllers 0 and 32 carry the bank MSB (Param1) and LSB (Param2); both
                        // come before the program change, so the bank is selected first.
                        events.Add(new VstMidiEvent(0, destination, 0, new byte[] { (byte)(0xB0 | channel), 0, mi.Param1 }, 0, 0));
                        events.Add(new VstMidiEvent(0, destination, 0, new byte[] { (byte)(0xB0 | channel), 32, mi.Param2 }, 0, 0));
                    }
                    if (mi.ProgramChangeState)
                        events.Add(new VstMidiEvent(0, destination, 0, new byte[] { (byte)(0xC0 | channel), mi.Program, 0 }, 0, 0));
                    break;
                case MessageTypes.Wait:
                    // Param1 = 0: WaitTime milliseconds; else Param1 / Param2 beats at the tempo.
                    // A variable lengthens a wait in milliseconds by Program milliseconds a unit.
                    bool milliseconds = mi.Param1 == 0;
                    // 250 ms at 44100 Hz is 11025 frames; Max turns a zero wait into one frame.
                    int frames = Math.Max(1, (int)(mi.WaitTime * _plugin._audioProcessor.SampleRate / 1000));
                    // Param2 goes in as at least 1 because it is the divisor of the beat count.
                    VstMidiEvent wait = new VstMidiEvent(milliseconds ? frames : 1, VariableOf(mi, "Wait"), milliseconds ? 1 : 0, null, mi.Param1, Math.Max((byte)1, mi.Param2));
                    wait.Param = mi.Program;
                    events.Add(wait);
                    break;
                case MessageTypes.SysEx:
                    // The destination rides in NoteLength, as the second constructor argument
                    // carries it for the other events.
                    events.Add(new VstMidiSysExEvent(0, mi.SysExData) { NoteLength = destination });
                    break;
                case MessageTypes.SendGroup:
                    // Adds the events of each message in any group whose index is in GroupNum.
                    // Members of the SendGroup type are skipped, so a group message never expands
                    // another one or itself.
                    foreach (MessageItem member in mList)
                    {
                        if (member.Type != mi.Type && member.Groups.Exists(g => mi.GroupNum.Contains(groups.IndexOf(g))))
                            AddEvents(member, events, specials);
                    }
                    break;
                case MessageTypes.Variable:
                    // The variable indexes, then the argument; NoteOffset is the operation.
                    List<int> data = new List<int>(mi.Trans1.Channel);
                    // For example, indexes 0 and 3 with argument 10 give MidiDataEx [0, 3, 10];
                    // the second constructor argument, 2 here, tells where the indexes end, and -5
                    // marks the event.
                    data.Add(mi.WaitTime);
                    VstMidiEvent change = new VstMidiEvent(-5, mi.Trans1.Channel.Count, mi.Param1, null, 0, (byte)(mi.Param1 == 2 ? 1 : 0));
                    change.MidiDataEx = data.ToArray();
                    events.Add(change);
                    break;
                default:
                    // Fades (-1, cyclic -2), transformations (-1), cancels (-3) and stops (-3
                    // counted, -4 foot-switch): a copy of the message runs, marked by the event.
                    MessageItem special = mi.Copy();
                    special.Base = mi;
                    special.Memory = mi.Param2;
                    special.Counter = mi.WaitTime;
                    special.OldMem = -1;
                    special.WaitAfterCounter = mi.WaitAfter;
                    special.Cyclic = false;
                    special.Trans1.Filter = mi.Type == (int)MessageTypes.ContController && mi.Cyclic;
                    // A cyclic continuous controller gets -2; a cancel or stop gets -4 when Param1
                    // is 1 and -3 otherwise; everything else keeps -1.
                    int marker = -1;
                    if (mi.Type == (int)MessageTypes.ContController && mi.Cyclic)
                        marker = -2;
                    else if (mi.Type == (int)MessageTypes.CancelTransform || mi.Type == (int)MessageTypes.StopContController)
                        marker = mi.Param1 == 1 ? -4 : -3;
                    special.Event = new VstMidiEvent(marker, 0, 0, null, 0, 0);
                    specials.Add(special);
                    // The same event object sits in the queue and in the copy's Event, so the
                    // marker met in the queue can be matched to its entry.
                    events.Add(special.Event);
                    break;
            }
        }

        /// <summary>
        /// A channel message; where its channel, data 1 or data 2 comes from a variable, a dynamic
        /// event (-20) that takes the variable's value plus the message's own value when it is sent.
        /// </summary>
        private VstMidiEvent ChannelEvent(MessageItem mi, int destination)
        {
            byte[] data = { mi.Channel, mi.Param1, mi.Param2 };
            int[] variable = { VariableOf(mi, "Channel"), VariableOf(mi, "Param1"), VariableOf(mi, "Param2") };
            // A plain event is built unless at least one of the three values comes from a
            // variable.
            if (variable.All(v => v == 0))
                return new VstMidiEvent(0, destination, 0, data, 0, 0);
            // ex[0..2] hold the variable index (stored values are one above it) or the literal
            // byte; ex[4..6] hold the message's own values, with the channel cut to its nibble;
            // ex[3] stays 0. bits marks which values come from variables.
            int[] ex = new int[7];
            int bits = 0;
            for (int i = 0; i < 3; i++)
            {
                ex[i] = variable[i] > 0 ? variable[i] - 1 : data[i];
                ex[i + 4] = i == 0 ? mi.Channel & 0x0F : data[i];
                if (variable[i] > 0)
                    bits |= 1 << i;
            }
            // The last argument is the status nibble minus 8: 0x92 gives 1 and 0xB0 gives 3. For
            // example, Channel 0x92 with Param1 from variable 4 (stored 5) and Param2 100 gives ex
            // [0x92, 4, 100, 0, 2, Param1, 100] and bits 2.
            VstMidiEvent dynamic = new VstMidiEvent(-20, destination, bits, new byte[3], 0, (byte)((mi.Channel >> 4) - 8));
            dynamic.MidiDataEx = ex;
            return dynamic;
        }

        private static int VariableOf(MessageItem mi, string key)
        {
            int index;
            // A missing key leaves 0, which means no variable; stored indexes are one above the
            // list index.
            mi.Variables.TryGetValue(key, out index);
            return index;
        }

        public void SendMessage(int no)
        {
            // An out-of-range number is ignored, and CurrentMessage keeps its value.
            if (no < 0 || no >= mList.Count)
                return;
            CurrentMessage = no;
            PutMessageItemInQueue(mList[no], ManualSendOnTheEnd);
        }

        public void SendMessage(MessageItem mi)
        {
            PutMessageItemInQueue(mi, ManualSendOnTheEnd);
        }

        /// <summary>
        /// A message that an incoming event (me) triggered goes to the end of the queue.
        /// </summary>
        public void SendMessage(MessageItem mi, VstMidiEvent me)
        {
            PutMessageItemInQueue(mi, true);
        }

        public void ClearQueuesMethod()
        {
            MidiProcessor mp = _plugin._midiProcessor;
            lock (mp.MessageEvents)
            {
                lock (mp.SpecialEvents)
                {
                    mp.MessageEvents.Clear();
                    mp.SpecialEvents.Clear();
                    mp.Transformations.Clear();
                    // The counters are reset under the same locks as the lists, so none refers
                    // past the emptied queues.
                    _plugin._audioProcessor.mec = 0;
                    _plugin._audioProcessor.ctr = 0;
                    _plugin._audioProcessor.Waiting = 0;
                }
            }
            foreach (ListViewItem item in MapListVw.Items)
                item.Text = item.Text.Replace(" [R]", "");
        }

        public void OrderLinks()
        {
            // Sorted as text, so "Link10" comes before "Link2".
            object[] links = LinksList.Items.Cast<object>().OrderBy(l => l.ToString()).ToArray();
            LinksList.Items.Clear();
            LinksList.Items.AddRange(links);
        }

        public void OrderGroups()
        {
            // Rebuilt in the order of groups, so a row's index is the group's index in groups.
            GroupsList.Items.Clear();
            foreach (GroupItem g in groups)
                GroupsList.Items.Add(g.Name);
        }

        public void ClearCombosTexts()
        {
            comboBox5.Text = "";
            LinksList.Text = "";
            GroupsList.Text = "";
        }

        /// <summary>
        /// Meter 3 is the MIDI output, 4 and 5 the audio channels.
        /// </summary>
        public void SetVUMeter(int num, int value)
        {
            (num == 3 ? midiMeter : num == 4 ? leftMeter : rightMeter).Value = Math.Min(100, Math.Max(0, value));
        }

        public void SetLabel(float f)
        {
            loadLabel.Text = f.ToString();
        }

        public void SetLoad(double load)
        {
            // load is a fraction: 0.237 shows "Load 24 %". Nothing changes while TurnOnCPULoad is
            // off.
            if (TurnOnCPULoad)
                loadLabel.Text = "Load " + (load * 100).ToString("0") + " %";
        }
    }
}
