/*
 * Each block, Process gathers the host's events (when taking them from the host) and the queued
 * MIDI-in events, and Handle routes each one. A message is checked in this order: learning, the
 * remote-control assignments, triggers and groups, transformations, and finally the channel
 * settings. Anything that gets through is appended to Events under a lock. Dialog updates, scene
 * loads and message sends are handed to the UI thread with InvokeOnUI rather than run on the
 * processing thread. Events and eventsFromMidiIn are shared with code outside this class, so each
 * is touched only while it is locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Framework;

namespace MidiProcessor
{
    /// <summary>
    /// The engine: AudioProcessor calls it every block with an empty collection, a host with its
    /// events. It takes what came in (the host's events when fromHost, MIDI inputs and fed-back
    /// messages), hands it to a dialog that learns, acts on the controller assignments, runs the
    /// triggers and transformations, applies the output channel list and puts the rest in Events.
    /// </summary>
    internal class MidiProcessor : IVstMidiProcessor
    {
        private Plugin _plugin;
        public VstEventCollection Events = new VstEventCollection();
        public VstEventCollection MessageEvents = new VstEventCollection();
        /// <summary>
        /// Filled from the MIDI inputs and emptied by Process; any code that adds to it must lock
        /// it.
        /// </summary>
        public VstEventCollection eventsFromMidiIn = new VstEventCollection();
        public List<MessageItem> SpecialEvents = new List<MessageItem>();
        public List<MessageItem> Transformations = new List<MessageItem>();
        public int maxEmpty;
        public long btime, etime;
        /// <summary>
        /// Holds a LearnModes value. Any non-zero value captures the next message of any kind.
        /// </summary>
        public int LearnMode;
        public Controller controllerDialog;
        public BankProgramChange bankDialog;
        public Wait waitDialog;
        public ContController contControllerDialog;
        public SysEx sysexDialog;
        public AnyMIDIMessage anymmDialog;
        public Transform transformDialog;
        public PresetOptions presetsDialog;

        public MidiProcessor(Plugin plugin)
        {
            _plugin = plugin;
        }

        public int ChannelCount { get { return 16; } }

        public void Process(VstEventCollection events)
        {
            // btime and etime bracket the whole pass over the input.
            btime = Stopwatch.GetTimestamp();
            List<VstEvent> input = new List<VstEvent>();
            // When fromHost is off, the host's events for this block are dropped completely.
            if (_plugin._pluginEditor.fromHost)
                input.AddRange(events);
            // The copy and the Clear happen under one lock, so no event can arrive between them
            // and be lost.
            lock (eventsFromMidiIn)
            {
                input.AddRange(eventsFromMidiIn);
                eventsFromMidiIn.Clear();
            }
            foreach (VstEvent evt in input)
                Handle((VstMidiEvent)evt);
            etime = Stopwatch.GetTimestamp();
        }

        private void Handle(VstMidiEvent evt)
        {
            PluginEditor editor = _plugin._pluginEditor;
            // A sysex event carries no MidiData, so its bytes come from SysExData instead.
            byte[] data = evt.MidiData ?? ((VstMidiSysExEvent)evt).SysExData;
            if (LearnMode != (int)LearnModes.None)
            {
                DialogBase dialog = Learner();
                // Learning lasts for one message only. The learned message is not passed on.
                LearnMode = (int)LearnModes.None;
                if (dialog != null)
                    _plugin.InvokeOnUI(() => dialog.Learn(data));
                return;
            }
            // Sysex skips the assignments, triggers, transformations and channel settings, and
            // goes straight to the output.
            if (evt.MidiData == null)
            {
                Output(evt);
                return;
            }
            // The first assignment that matches handles the message, and nothing after it runs.
            if (Assigned(data))
                return;

            bool swallow = false;
            // ToArray takes a snapshot, so the loop does not break if the UI edits the list during
            // the pass.
            foreach (TriggerItem t in editor.TriggersList.ToArray())
            {
                if (Matches(t, data))
                {
                    foreach (MessageItem mi in t.mitem)
                        editor.SendMessage(mi, evt);
                    // The message is dropped if any matching trigger filters. This only takes
                    // effect after every trigger and group has had its turn.
                    swallow |= t.Filter;
                }
            }
            foreach (GroupItem g in editor.Groups.ToArray())
            {
                foreach (TriggerItem t in g.TriggersList)
                {
                    if (Matches(t, data))
                    {
                        // Every list message that belongs to the group is sent, once for each
                        // matching trigger of that group.
                        foreach (MessageItem mi in editor.mList.ToArray())
                        {
                            if (mi.Groups != null && mi.Groups.Contains(g))
                                editor.SendMessage(mi, evt);
                        }
                        swallow |= t.Filter;
                    }
                }
            }
            if (swallow)
                return;

            // Transformations run in list order, and each one matches against data as already
            // rewritten by the ones before it. A transformation that filters drops the message at
            // once.
            foreach (MessageItem transform in Transformations.ToArray())
            {
                if (Matches(transform.Trans1, data))
                {
                    if (transform.Trans1.Filter)
                        return;
                    // The new status byte is Trans2's status ORed with its first channel. For
                    // example, 0x90 | 3 gives 0x93.
                    data = new byte[] { (byte)(transform.Trans2.Status[0] | transform.Trans2.Channel[0]),
                        Rewrite(transform.Trans2.ControllerType, transform.Trans2.ControllerV1, transform.Trans2.ControllerV2, data[1]),
                        Rewrite(transform.Trans2.ValueType, transform.Trans2.ValueV1, transform.Trans2.ValueV2, data[2]) };
                }
            }

            // Channeliser: a channel message goes out once on every checked channel. Filter: only
            // messages on a checked channel pass. Omni checks all sixteen, <None> none.
            CheckedListBox channels = editor.ChListBox;
            if (data[0] < 0xF0 && editor.Channeliser.Checked)
            {
                for (int c = 0; c < 16; c++)
                {
                    // Item 0 is <None>, so channel c is item c+1. If no channel is checked,
                    // nothing goes out.
                    if (channels.GetItemChecked(c + 1))
                        Output(new VstMidiEvent(0, 0, 0, new byte[] { (byte)((data[0] & 0xF0) | c), data[1], data[2] }, 0, 0));
                }
                return;
            }
            // System messages (0xF0 and above) are never filtered by channel.
            if (data[0] < 0xF0 && editor.Filter && !channels.GetItemChecked((data[0] & 0x0F) + 1))
                return;
            // Reference equality: if no transformation made a new array, the original event goes
            // out unchanged, with its timing intact.
            Output(data == evt.MidiData ? evt : new VstMidiEvent(0, 0, 0, data, 0, 0));
        }

        private DialogBase Learner()
        {
            switch ((LearnModes)LearnMode)
            {
                case LearnModes.Controller: return controllerDialog;
                case LearnModes.BankProgramChange: return bankDialog;
                case LearnModes.Wait: return waitDialog;
                case LearnModes.ContController: return contControllerDialog;
                case LearnModes.SysEx: return sysexDialog;
                case LearnModes.AnyMM: return anymmDialog;
                case LearnModes.Transform: return transformDialog;
                // LearnModes.Presets, and any other value without its own case, goes to the
                // presets dialog.
                default: return presetsDialog;
            }
        }

        /// <summary>
        /// The PresetOptions assignments: a message of the status, channel and controller (data 1)
        /// of an action runs it on the UI thread and goes no further.
        /// </summary>
        private bool Assigned(byte[] data)
        {
            PluginEditor e = _plugin._pluginEditor;
            // Captured now, so the UI-thread lambdas use this message's data 2 even though they
            // run later.
            int value = data[2];
            if (Is(data, e.PrevSceneStatus, e.PrevSceneChannel, e.PrevSceneController))
                Scene(e.LoadPrevScene);
            else if (Is(data, e.NextSceneStatus, e.NextSceneChannel, e.NextSceneController))
                Scene(e.LoadNextScene);
            else if (Is(data, e.SceneNoStatus, e.SceneNoChannel, e.SceneNoController))
                Scene(() => e.LoadSceneNo(value));
            else if (Is(data, e.PrevStatus, e.PrevChannel, e.PrevController))
                _plugin.InvokeOnUI(() => e.SendMessage(e.CurrentMessage - 1));
            else if (Is(data, e.NextStatus, e.NextChannel, e.NextController))
                _plugin.InvokeOnUI(() => e.SendMessage(e.CurrentMessage + 1));
            else if (Is(data, e.MessageNoStatus, e.MessageNoChannel, e.MessageNoController))
                _plugin.InvokeOnUI(() => e.SendMessage(value));
            else if (Is(data, e.ClearEventsStatus, e.ClearEventsChannel, e.ClearEventsController))
                _plugin.InvokeOnUI(e.ClearQueuesMethod);
            else if (Is(data, e.SendAllStatus, e.SendAllChannel, e.SendAllController))
                _plugin.InvokeOnUI(e.SendAll);
            else if (Is(data, e.SendEnabledStatus, e.SendEnabledChannel, e.SendEnabledController))
                _plugin.InvokeOnUI(() => e.SendEnabled(false));
            else
                return false;
            return true;
        }

        /// <summary>
        /// A scene loaded by controller clears the queues when ClearQueues is on and sends its
        /// messages when SendMessages is on (only the enabled ones with SendEnabledOnly).
        /// </summary>
        private void Scene(Action load)
        {
            PluginEditor e = _plugin._pluginEditor;
            // Loading, clearing the queues and sending all run together in one UI-thread call, in
            // that order.
            _plugin.InvokeOnUI(() =>
            {
                load();
                if (e.ClearQueues.Checked)
                    e.ClearQueuesMethod();
                if (e.SendMessages.Checked && e.SendEnabledOnly)
                    e.SendEnabled(false);
                else if (e.SendMessages.Checked)
                    e.SendAll();
            });
        }

        private static bool Is(byte[] data, int status, int channel, int controller)
        {
            // A status of 0 means the action has no assignment. Without this check, a status
            // nibble of 0 could never match a real message anyway.
            return status != 0 && (data[0] & 0xF0) == status && (data[0] & 0x0F) == channel && data[1] == controller;
        }

        private static bool Matches(TriggerItem t, byte[] data)
        {
            // The channel and the status must each be in their list. An empty list matches
            // nothing.
            return t.Channel.Contains(data[0] & 0x0F) && t.Status.Contains(data[0] & 0xF0)
                && Passes(t.ControllerType, t.ControllerV1, t.ControllerV2, data[1])
                && Passes(t.ValueType, t.ValueV1, t.ValueV2, data[2]);
        }

        private static bool Passes(int type, int v1, int v2, int value)
        {
            // Example: type 2 with v1=10 and v2=20 passes 15 but not 21. A type above 2 never
            // passes.
            return type == 0 || (type == 1 && value == v1) || (type == 2 && value >= v1 && value <= v2);
        }

        private static byte Rewrite(int type, int v1, int v2, byte value)
        {
            if (type == 1)
                return (byte)v1;
            // Integer scaling maps 0..127 onto v1..v2. For example, with v1=20, v2=100 and value
            // 64: 20 + 64*80/127 = 20 + 40 = 60. A value of 127 gives exactly v2.
            if (type == 2)
                return (byte)(v1 + value * (v2 - v1) / 127);
            return value;
        }

        private void Output(VstEvent evt)
        {
            // Locks Events so that adding cannot interleave with any other code that locks the
            // same collection.
            lock (Events)
            {
                Events.Add(evt);
            }
        }
    }
}
