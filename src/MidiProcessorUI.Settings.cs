/*
 * Restores the window and plug-in state from a binary stream in one fixed order: devices, options,
 * control assignments, variables, messages, groups, per-message stop and group lists, triggers,
 * links and window options. References between entries are stored as list indexes and resolved
 * only once their targets exist. So messages are read in one pass and linked in a second, and stop
 * and group lists come after the groups. Variable references are stored by name and looked up in
 * variables, which are therefore read before messages. The messages replace the contents of the
 * plug-in's mList at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using NAudio.Midi;

namespace MidiProcessor
{
    internal partial class MidiProcessorUI
    {
        /// <summary>
        /// Reads what WriteSettings writes, field by field in its order. Devices are found again by
        /// product name; one that is gone is skipped. With refresh the window shows the result.
        /// </summary>
        public void ReadSettings(BinaryReader reader, bool refresh)
        {
            // Any other version stops the read before anything is changed.
            if (reader.ReadInt32() != _plugin.ProductInfo.Version)
                throw new InvalidDataException("These settings are not of this version.");

            ReadDevices(reader, inListBox);
            fromHost = reader.ReadBoolean();
            ReadDevices(reader, outListBox);
            toHost = reader.ReadBoolean();

            // Exactly 18 channel flags, in list order.
            for (int i = 0; i < 18; i++)
                chListBox.SetItemChecked(i, reader.ReadBoolean());
            UpdateMidiOutChannelList();

            AudioThru = reader.ReadBoolean();
            ClearQueues.Checked = reader.ReadBoolean();
            MidiSync.Checked = reader.ReadBoolean();
            SceneCycle.Checked = reader.ReadBoolean();
            SendMessages.Checked = reader.ReadBoolean();
            PrevSceneController = reader.ReadInt32();
            NextSceneController = reader.ReadInt32();
            SceneNoController = reader.ReadInt32();
            PrevSceneChannel = reader.ReadInt32();
            NextSceneChannel = reader.ReadInt32();
            SceneNoChannel = reader.ReadInt32();
            PrevSceneStatus = reader.ReadInt32();
            NextSceneStatus = reader.ReadInt32();
            SceneNoStatus = reader.ReadInt32();
            PrevController = reader.ReadInt32();
            NextController = reader.ReadInt32();
            MessageNoController = reader.ReadInt32();
            PrevChannel = reader.ReadInt32();
            NextChannel = reader.ReadInt32();
            MessageNoChannel = reader.ReadInt32();
            ClearEventsController = reader.ReadInt32();
            SendAllController = reader.ReadInt32();
            SendEnabledController = reader.ReadInt32();
            ClearEventsChannel = reader.ReadInt32();
            SendAllChannel = reader.ReadInt32();
            SendEnabledChannel = reader.ReadInt32();
            PrevStatus = reader.ReadInt32();
            NextStatus = reader.ReadInt32();
            MessageNoStatus = reader.ReadInt32();
            ClearEventsStatus = reader.ReadInt32();
            SendAllStatus = reader.ReadInt32();
            SendEnabledStatus = reader.ReadInt32();
            SendEnabledOnly = reader.ReadBoolean();
            Filter = reader.ReadBoolean();
            ManualSendOnTheEnd = reader.ReadBoolean();
            SetTempoManually = reader.ReadBoolean();
            ManualTempo = reader.ReadInt32();
            Channeliser.Checked = reader.ReadBoolean();
            if (!Filter && !Channeliser.Checked)
                offRadio.Checked = true;

            // Variables are read before messages because messages refer to them by name.
            variables.Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Var v = new Var();
                v.Description = reader.ReadString();
                v.LBound = reader.ReadInt32();
                v.Name = reader.ReadString();
                v.Type = reader.ReadInt32();
                v.UBound = reader.ReadInt32();
                v.Up = reader.ReadBoolean();
                v.Value = reader.ReadInt32();
                variables.Add(v);
            }

            // links and bases hold indexes until all messages exist; in links, -2 means linked to
            // itself and -1 means not linked.
            List<MessageItem> items = new List<MessageItem>();
            List<int> links = new List<int>();
            List<int> bases = new List<int>();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                MessageItem mi = new MessageItem();
                mi.BankChangeState = reader.ReadBoolean();
                mi.Channel = reader.ReadByte();
                mi.Description = reader.ReadString();
                mi.Enabled = reader.ReadBoolean();
                mi.Name = reader.ReadString();
                mi.Param1 = reader.ReadByte();
                mi.Param2 = reader.ReadByte();
                mi.Program = reader.ReadByte();
                mi.ProgramChangeState = reader.ReadBoolean();
                mi.Type = reader.ReadInt32();
                mi.WaitTime = reader.ReadInt32();
                mi.Memory = reader.ReadDouble();
                mi.TwoWay = reader.ReadBoolean();
                mi.Counter = reader.ReadInt32();
                mi.Cyclic = reader.ReadBoolean();
                mi.WithWaitAfter = reader.ReadBoolean();
                mi.WaitAfter = reader.ReadInt32();
                mi.WaitAfterCounter = reader.ReadInt32();
                mi.WithWaitAfterWholeCycle = reader.ReadBoolean();
                // Every type stores one destination; a Transposer then replaces Trans1's lists
                // with the full ones.
                mi.Trans1.Channel[0] = reader.ReadInt32();
                if (mi.Type == (int)MessageItem.EType.Transposer)
                {
                    mi.Trans1.Channel = ReadInts(reader);
                    mi.Trans1.Status = ReadInts(reader);
                    ReadRules(reader, mi.Trans1);
                    mi.Trans2.Channel[0] = reader.ReadInt32();
                    mi.Trans2.Status[0] = reader.ReadInt32();
                    ReadRules(reader, mi.Trans2);
                    mi.Trans1.Filter = reader.ReadBoolean();
                }
                else if (mi.Type == (int)MessageItem.EType.SetVariable)
                {
                    // A SetVariable message stores names; each becomes its variable's index, or -1
                    // when no variable has that name.
                    mi.Trans1.Channel.Clear();
                    int names = reader.ReadInt32();
                    for (int g = 0; g < names; g++)
                        mi.Trans1.Channel.Add(VariableIndex(reader.ReadString()));
                }
                mi.GroupNum = ReadInts(reader);
                links.Add(reader.ReadInt32());
                bases.Add(reader.ReadInt32());
                mi.SysExWithBP = reader.ReadBoolean();
                // A true flag means no data follows, and SysExData keeps whatever a new
                // MessageItem holds.
                if (!reader.ReadBoolean())
                    mi.SysExData = reader.ReadBytes(reader.ReadInt32());
                int entries = reader.ReadInt32();
                for (int g = 0; g < entries; g++)
                {
                    string key = reader.ReadString();
                    // A name becomes its index plus 1, so a missing name gives -1 + 1 = 0, the
                    // same as no variable; a false flag stores 0 directly.
                    mi.Variables[key] = reader.ReadBoolean() ? VariableIndex(reader.ReadString()) + 1 : 0;
                }
                items.Add(mi);
            }
            // For example, links [-2, 0, -1] make the first message linked to itself, the second
            // linked to the first, and the third unlinked.
            for (int i = 0; i < count; i++)
            {
                items[i].Linked = links[i] == -2 ? items[i] : links[i] == -1 ? null : items[links[i]];
                items[i].Base = bases[i] == -1 ? null : items[bases[i]];
            }

            groups.Clear();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                GroupItem g = new GroupItem();
                // The trigger count is stored before the name.
                int triggers = reader.ReadInt32();
                g.Name = reader.ReadString();
                g.Description = reader.ReadString();
                for (int j = 0; j < triggers; j++)
                    g.TriggersList.Add(ReadTrigger(reader));
                groups.Add(g);
            }

            // Read after the groups because these lists index both items and groups; a false flag
            // leaves the list null.
            foreach (MessageItem mi in items)
            {
                mi.MessagesToStop = null;
                if (reader.ReadBoolean())
                    mi.MessagesToStop = ReadInts(reader).ConvertAll(j => items[j]);
                mi.Groups = null;
                if (reader.ReadBoolean())
                    mi.Groups = ReadInts(reader).ConvertAll(j => groups[j]);
            }

            TriggersList.Clear();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                TriggerItem t = ReadTrigger(reader);
                // Each trigger lists the messages it fires by index into items.
                t.mitem = ReadInts(reader).ConvertAll(j => items[j]);
                TriggersList.Add(t);
            }

            // One LinkNum per message, in message order.
            foreach (MessageItem mi in items)
                mi.LinkNum = reader.ReadInt32();
            linkedCounter = reader.ReadInt32();
            LinksList.Items.Clear();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                LinksList.Items.Add(reader.ReadString());
            MinimizeToTray = reader.ReadBoolean();
            StartMinimized = reader.ReadBoolean();

            // The list is cleared and refilled rather than replaced, because this window's mList
            // is the same list object.
            _plugin.mList.Clear();
            _plugin.mList.AddRange(items);
            if (refresh)
            {
                // FillList(true) keeps the selected row where it was, if that row still exists.
                FillList(true);
                OrderLinks();
                OrderGroups();
            }
        }

        /// <summary>
        /// Checks the devices that the settings name and unchecks the others; the list's own
        /// handler opens and closes them.
        /// </summary>
        private void ReadDevices(BinaryReader reader, CheckedListBox list)
        {
            List<string> names = new List<string>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Each record is an int, the product name and another string; only the name is
                // used. A device is matched by name alone, so two devices with the same name are
                // both checked.
                reader.ReadInt32();
                names.Add(reader.ReadString());
                reader.ReadString();
            }
            for (int i = 0; i < list.Items.Count; i++)
            {
                list.SetItemChecked(i, names.Contains(list.Items[i].ToString()));
                // Selecting every item, checked or not, raises the list's handler once for each
                // item.
                list.SelectedIndex = i;
            }
        }

        private static List<int> ReadInts(BinaryReader reader)
        {
            List<int> values = new List<int>();
            // A count n, then n Int32 values; a count of 0 gives an empty list.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                values.Add(reader.ReadInt32());
            return values;
        }

        private static void ReadRules(BinaryReader reader, TriggerItem t)
        {
            // The same rule fields as ReadTrigger, without name, description, channel and status
            // lists or Filter.
            t.ControllerType = reader.ReadInt32();
            t.ControllerV1 = reader.ReadInt32();
            t.ControllerV2 = reader.ReadInt32();
            t.ValueType = reader.ReadInt32();
            t.ValueV1 = reader.ReadInt32();
            t.ValueV2 = reader.ReadInt32();
        }

        private static TriggerItem ReadTrigger(BinaryReader reader)
        {
            TriggerItem t = new TriggerItem();
            t.Name = reader.ReadString();
            t.Description = reader.ReadString();
            t.Channel = ReadInts(reader);
            t.ControllerType = reader.ReadInt32();
            t.ControllerV1 = reader.ReadInt32();
            t.ControllerV2 = reader.ReadInt32();
            t.Status = ReadInts(reader);
            t.ValueType = reader.ReadInt32();
            t.ValueV1 = reader.ReadInt32();
            t.ValueV2 = reader.ReadInt32();
            t.Filter = reader.ReadBoolean();
            return t;
        }

        private int VariableIndex(string name)
        {
            // The first variable with the name wins; -1 when none has it.
            return variables.FindIndex(v => v.Name == name);
        }
    }
}
