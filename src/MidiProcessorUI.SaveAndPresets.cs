/*
 * Writes the whole processing setup into a BinaryWriter in one fixed field order, keeps a preset
 * list in step with a combo box, and releases MIDI devices when the window closes. WriteSettings
 * writes, in order, device identity, editor flags, variables, message items, groups, triggers and
 * links. It turns object references into list indices or variable names so each object can be
 * rebuilt by position, which means a reader has to take the fields back in exactly this order.
 * Each preset holds a byte array that is replayed through ReadSettings. The combo box items and
 * PresetsList are always changed together at the same index.
 */
using System;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NAudio;
using NAudio.Midi;
using Sanford.Multimedia.Midi;

namespace MidiProcessor
{
    internal partial class MidiProcessorUI : Form
    {
        #region Timer

        /// <summary>
        /// Converts beats per minute into the clock's Tempo value as 30000000 / bpm, truncated by
        /// the int cast; for example 120 bpm gives 250000 and 100 bpm gives 300000.
        /// </summary>
        public void SetTempo(double bpm)
        {
            this.bpm = bpm;
            hrTimer.Tempo = (int)(30000000 / bpm);
        }

        /// <summary>
        /// Hands out the same hrTimer instance whose Tempo SetTempo updates, so callers share one
        /// clock rather than getting a copy.
        /// </summary>
        public Sanford.Multimedia.Midi.MidiInternalClock getTimer()
        {
            return hrTimer;
        }
        #endregion

        #region Settings Save/Load Functions

        public void WriteSettings(BinaryWriter writer)
        {

            // The plugin version goes first so a reader can choose how to parse the rest of the
            // stream.
            writer.Write(_plugin.ProductInfo.Version);

            // i indexes mins in step with the foreach over MidiInDevice, so mins must have an
            // entry for every open input device.
            int i = 0;
            
            // The count is written even when it is zero, because the reader needs it to know how
            // many (product id, product name, manufacturer) triples follow.
            writer.Write(MidiInDevice.Count);
            if (MidiInDevice.Count > 0)
            {
                foreach (MidiIn m in MidiInDevice)
                {
                    writer.Write(MidiIn.DeviceInfo(mins[i]).ProductId);
                    writer.Write(MidiIn.DeviceInfo(mins[i]).ProductName);
                    // Enum.GetName returns null for a manufacturer value the Manufacturers enum
                    // does not define, and BinaryWriter.Write(string) throws on null, so an empty
                    // string is written instead.
                    writer.Write(Enum.GetName(typeof(Manufacturers), MidiIn.DeviceInfo(mins[i]).Manufacturer) == null ? "" : Enum.GetName(typeof(Manufacturers), MidiIn.DeviceInfo(mins[i]).Manufacturer));
                    i++;
                }
            }
			
			// fromHost sits between the input and output device blocks, so its position in the
			// stream is fixed.
			writer.Write(fromHost);
			
			i = 0;
            
            writer.Write(MidiOutDevice.Count);
            if (MidiOutDevice.Count > 0)
            {
                foreach (MidiOut m in MidiOutDevice)
                {
                    // The cast fixes the written width of the product id to four bytes.
                    writer.Write((int)MidiOut.DeviceInfo(mouts[i]).ProductId);
                    writer.Write(MidiOut.DeviceInfo(mouts[i]).ProductName);
                    writer.Write(Enum.GetName(typeof(Manufacturers), MidiOut.DeviceInfo(mouts[i]).Manufacturer) == null ? "" : Enum.GetName(typeof(Manufacturers), MidiOut.DeviceInfo(mouts[i]).Manufacturer));
                    i++;
                }
            }
			
			writer.Write(toHost);
            //end MIDI devices

            for (i = 0; i < 18; i++)
            {
                // Exactly 18 channel check states are written with no count before them, so the
                // drop-down list must hold at least 18 items or GetItemChecked throws.
                writer.Write(((CheckedListBox)_plugin._pluginEditor.MidiOutChannelsList.DropDownControl).GetItemChecked(i));
            }
            //end channels

            writer.Write(_plugin._pluginEditor.AudioThru);

            // These flags and the controller, channel and status numbers that follow have no
            // separators, so each property's declared type alone decides how many bytes it takes.
            writer.Write(_plugin._pluginEditor.ClearQueues.Checked);
            writer.Write(_plugin._pluginEditor.MidiSync.Checked);
            writer.Write(_plugin._pluginEditor.SceneCycle.Checked);
            writer.Write(_plugin._pluginEditor.SendMessages.Checked);
            writer.Write(_plugin._pluginEditor.PrevSceneController);
            writer.Write(_plugin._pluginEditor.NextSceneController);
            writer.Write(_plugin._pluginEditor.SceneNoController);
            writer.Write(_plugin._pluginEditor.PrevSceneChannel);
            writer.Write(_plugin._pluginEditor.NextSceneChannel);
            writer.Write(_plugin._pluginEditor.SceneNoChannel);
            writer.Write(_plugin._pluginEditor.PrevSceneStatus);
            writer.Write(_plugin._pluginEditor.NextSceneStatus);
            writer.Write(_plugin._pluginEditor.SceneNoStatus);
            writer.Write(_plugin._pluginEditor.PrevController);
            writer.Write(_plugin._pluginEditor.NextController);
            writer.Write(_plugin._pluginEditor.MessageNoController);
            writer.Write(_plugin._pluginEditor.PrevChannel);
            writer.Write(_plugin._pluginEditor.NextChannel);
            writer.Write(_plugin._pluginEditor.MessageNoChannel);
            writer.Write(_plugin._pluginEditor.ClearEventsController);
            writer.Write(_plugin._pluginEditor.SendAllController);
            writer.Write(_plugin._pluginEditor.SendEnabledController);
            writer.Write(_plugin._pluginEditor.ClearEventsChannel);
            writer.Write(_plugin._pluginEditor.SendAllChannel);
            writer.Write(_plugin._pluginEditor.SendEnabledChannel);
            writer.Write(_plugin._pluginEditor.PrevStatus);
            writer.Write(_plugin._pluginEditor.NextStatus);
            writer.Write(_plugin._pluginEditor.MessageNoStatus);
            writer.Write(_plugin._pluginEditor.ClearEventsStatus);
            writer.Write(_plugin._pluginEditor.SendAllStatus);
            writer.Write(_plugin._pluginEditor.SendEnabledStatus);
            writer.Write(_plugin._pluginEditor.SendEnabledOnly);
            writer.Write(_plugin._pluginEditor.Filter);
            writer.Write(_plugin._pluginEditor.ManualSendOnTheEnd);
            writer.Write(_plugin._pluginEditor.SetTempoManually);
            writer.Write(_plugin._pluginEditor.ManualTempo);

            writer.Write(_plugin._pluginEditor.Channeliser.Checked);


            //variables
            writer.Write(_plugin._pluginEditor.variables().Count);
            foreach (Var v in _plugin._pluginEditor.variables())
            {
                writer.Write(v.Description);
                writer.Write(v.LBound);
                writer.Write(v.Name);
                writer.Write(v.Type);
                writer.Write(v.UBound);
                writer.Write(v.Up);
                writer.Write(v.Value);
            }

            // Message items are written in mList order, and a message's position in mList is the
            // identity that later Linked, Base, MessagesToStop and trigger references point to.
            writer.Write(_plugin.mList.Count);
            foreach (MessageItem mlib in _plugin.mList)
            {
                writer.Write(mlib.BankChangeState);
                writer.Write(mlib.Channel);
                writer.Write(mlib.Description);
                writer.Write(mlib.Enabled);
                writer.Write(mlib.Name);
                writer.Write(mlib.Param1);
                writer.Write(mlib.Param2);
                writer.Write(mlib.Program);
                writer.Write(mlib.ProgramChangeState);
                writer.Write(mlib.Type);
                writer.Write(mlib.WaitTime);
                writer.Write(mlib.Memory);
                writer.Write(mlib.TwoWay);
                writer.Write(mlib.Counter);
                writer.Write(mlib.Cyclic);
                writer.Write(mlib.WithWaitAfter);
                writer.Write(mlib.WaitAfter);
                writer.Write(mlib.WaitAfterCounter);
                writer.Write(mlib.WithWaitAfterWholeCycle);

                // The first channel is written for every message type, so Trans1.Channel must hold
                // at least one entry even when the item is not a transposer.
                writer.Write(mlib.Trans1.Channel[0]);
                // A transposer writes its full Trans1 channel and status lists with counts, but
                // for Trans2 only the first channel and status are kept.
                if (mlib.Type == (int)MessageItem.EType.Transposer)
                {
                    //new: additional filter allows multiple channels now
                    writer.Write(mlib.Trans1.Channel.Count);
                    for (int j = 0; j < mlib.Trans1.Channel.Count; j++)
                    {
                        writer.Write(mlib.Trans1.Channel[j]);
                    }

                    //new: additional filter allows multiple statuses now
                    writer.Write(mlib.Trans1.Status.Count);
                    for (int j = 0; j < mlib.Trans1.Status.Count; j++)
                    {
                        writer.Write(mlib.Trans1.Status[j]);
                    }

                    writer.Write(mlib.Trans1.ControllerType);
                    writer.Write(mlib.Trans1.ControllerV1);
                    writer.Write(mlib.Trans1.ControllerV2);

                    writer.Write(mlib.Trans1.ValueType);
                    writer.Write(mlib.Trans1.ValueV1);
                    writer.Write(mlib.Trans1.ValueV2);

                    writer.Write(mlib.Trans2.Channel[0]);
                    writer.Write(mlib.Trans2.Status[0]);
                    writer.Write(mlib.Trans2.ControllerType);
                    writer.Write(mlib.Trans2.ControllerV1);
                    writer.Write(mlib.Trans2.ControllerV2);

                    writer.Write(mlib.Trans2.ValueType);
                    writer.Write(mlib.Trans2.ValueV1);
                    writer.Write(mlib.Trans2.ValueV2);

                    writer.Write(mlib.Trans1.Filter);
                }
                else if (mlib.Type == (int)MessageItem.EType.SetVariable)
                {
                    // For SetVariable items, Trans1.Channel holds indices into variables(), and
                    // each index is written as the variable's name so a reader resolves it by name
                    // rather than by position.
                    writer.Write(mlib.Trans1.Channel.Count);

                    for (int g = 0; g < mlib.Trans1.Channel.Count; g++)
                    {
        
                        writer.Write(_plugin._pluginEditor.variables()[mlib.Trans1.Channel[g]].Name);
                    }
                }

                writer.Write(mlib.GroupNum.Count);
                for (i = 0; i < mlib.GroupNum.Count; i++)
                {
                    writer.Write(mlib.GroupNum[i]);
                }

                // Linked is encoded as the linked item's index in mList, -1 when there is none, or
                // -2 when the item links to itself. For example, item 3 linked to item 0 writes 0.
                // If the target is not in mList, FindIndex also yields -1, which reads the same as
                // no link.
                if ((mlib.Linked != null) && (mlib.Linked != mlib))
                {
                    writer.Write(_plugin.mList.FindIndex(delegate(MessageItem mit) { return mit == mlib.Linked; }));
                }
                else if (mlib.Linked == null)
                {
                    writer.Write(-1);
                }
                else
                {
                    writer.Write(-2);
                }

                // Base is written as its index in mList, or -1 when there is no base item.
                if (mlib.Base != null)
                {
                    writer.Write(_plugin.mList.FindIndex(delegate(MessageItem mit) { return mit == mlib.Base; }));
                }
                else
                {
                    writer.Write(-1);
                }

                writer.Write(mlib.SysExWithBP);

                // This flag is true when there is no sysex data, and the length and bytes follow
                // only when it is false.
                writer.Write(mlib.SysExData == null); //continuous mode

                if (mlib.SysExData != null)
                {
                    writer.Write(mlib.SysExData.Length);
                    for (i = 0; i < mlib.SysExData.Length; i++)
                    {
                        writer.Write(mlib.SysExData[i]);
                    }
                }
                // Each entry's Value is a 1-based index into variables(), with 0 or less meaning
                // no variable. For example, Value 2 writes the name of variables()[1], while Value
                // 0 writes only the key and false.
                writer.Write(mlib.Variables.Count);
                foreach (var entry in mlib.Variables)
                {
                    writer.Write(entry.Key);    //string
                    writer.Write((entry.Value > 0));    //true if it has a variable, false if not
                    if (entry.Value > 0)
                    {
                        writer.Write(_plugin._pluginEditor.variables()[entry.Value - 1].Name); //name of a variable
                    }

                }

            }


            // Inside each group the trigger count comes before the group's name and description,
            // and then each trigger writes its fields in the same layout as the top-level
            // triggers, without the message list.
            writer.Write(_plugin._pluginEditor.Groups.Count);
            for (i = 0; i < _plugin._pluginEditor.Groups.Count; i++)
            {
                writer.Write(_plugin._pluginEditor.Groups[i].TriggersList.Count);
                writer.Write(_plugin._pluginEditor.Groups[i].Name);
                writer.Write(_plugin._pluginEditor.Groups[i].Description);

                foreach (TriggerItem t in _plugin._pluginEditor.Groups[i].TriggersList)
                {
                    writer.Write(t.Name);
                    writer.Write(t.Description);

                    writer.Write(t.Channel.Count);
                    for (int j = 0; j < t.Channel.Count; j++)
                    {
                        writer.Write(t.Channel[j]);
                    }

                    writer.Write(t.ControllerType);
                    writer.Write(t.ControllerV1);
                    writer.Write(t.ControllerV2);
                    writer.Write(t.Status.Count);

                    for (int j = 0; j < t.Status.Count; j++)
                    {
                        writer.Write(t.Status[j]);
                    }

                    writer.Write(t.ValueType);
                    writer.Write(t.ValueV1);
                    writer.Write(t.ValueV2);
                    writer.Write(t.Filter);
                }
            }


            // This second pass over mList runs after messages and groups have fixed positions, so
            // MessagesToStop and Groups can be stored as indices. A leading bool marks a null
            // list, and IndexOf gives -1 for an entry not found.
            for (int g = 0; g < _plugin.mList.Count; g++)
            {
                //Messages to stop
                writer.Write(_plugin.mList[g].MessagesToStop != null);
                if (_plugin.mList[g].MessagesToStop != null)
                {
                    writer.Write(_plugin.mList[g].MessagesToStop.Count);
                    for (i = 0; i < _plugin.mList[g].MessagesToStop.Count; i++)
                    {
                        writer.Write(_plugin.mList.IndexOf(_plugin.mList[g].MessagesToStop[i]));
                    }

                }

                //Groups
                writer.Write(_plugin.mList[g].Groups != null);
                if (_plugin.mList[g].Groups != null)
                {
                    writer.Write(_plugin.mList[g].Groups.Count);
                    for (i = 0; i < _plugin.mList[g].Groups.Count; i++)
                    {
                        writer.Write(_plugin._pluginEditor.Groups.IndexOf(_plugin.mList[g].Groups[i]));
                    }
                }

            }

            // Top-level triggers use the same field layout as group triggers and then add the
            // indices in mList of the messages each trigger fires.
            writer.Write(_plugin._pluginEditor.TriggersList.Count);
            for (i = 0; i < _plugin._pluginEditor.TriggersList.Count; i++)
            {
                TriggerItem t = _plugin._pluginEditor.TriggersList[i];
                writer.Write(t.Name);
                writer.Write(t.Description);

                writer.Write(t.Channel.Count);
                for (int j = 0; j < t.Channel.Count; j++)
                {
                    writer.Write(t.Channel[j]);
                }

                writer.Write(t.ControllerType);
                writer.Write(t.ControllerV1);
                writer.Write(t.ControllerV2);
                writer.Write(t.Status.Count);

                for (int j = 0; j < t.Status.Count; j++)
                {
                    writer.Write(t.Status[j]);
                }

                writer.Write(t.ValueType);
                writer.Write(t.ValueV1);
                writer.Write(t.ValueV2);
                writer.Write(t.Filter);

                writer.Write(t.mitem.Count);
                for (int j = 0; j < t.mitem.Count; j++)
                {
                    writer.Write(_plugin.mList.IndexOf(t.mitem[j]));
                }
            }

            // One LinkNum per message is written with no count in front, so a reader has to reuse
            // the message count written earlier.
            foreach (MessageItem mlib2 in _plugin.mList)
            {
                writer.Write(mlib2.LinkNum);
            }

            writer.Write(_plugin._pluginEditor.linkedCounter);

            // Each link entry is cast to string, so any non-string item in LinksList would throw
            // InvalidCastException here.
            writer.Write(_plugin._pluginEditor.LinksList.Items.Count);
            for (i = 0; i < _plugin._pluginEditor.LinksList.Items.Count; i++)
            {
                writer.Write((string)_plugin._pluginEditor.LinksList.Items[i]);
            }

            // The tray flags close the stream, so new fields added after them keep older data
            // readable up to this point.
            writer.Write(MinimizeToTray);
            writer.Write(StartMinimized);
        }

        #endregion

        

        /// <summary>
        /// Sums up the checked input devices in the combo text: "&lt;None&gt;" when none are
        /// checked, the item's own text when exactly one is, otherwise "&lt;Multiple&gt;". For
        /// example, items 1 and 3 checked give count 2 and "&lt;Multiple&gt;". The loop runs to
        /// MidiIn.NumberOfDevices, so the list must hold at least that many items.
        /// </summary>
        private void comboBox2_TextChanged(object sender, EventArgs e)
        {
            int count = 0;
            int ds = 0;

            for (int i = 0; i < MidiIn.NumberOfDevices; i++)
            {
                if (((CheckedListBox)MidiInList.DropDownControl).GetItemChecked(i))
                {
                    count++;
                    // ds keeps the last checked index, which is only used when count ends at 1.
                    ds = i;
                }
            }

            if (count == 0){
                comboBox2.Text = "<None>";
                return;
            }
            if (count == 1)
            {
                comboBox2.Text = ((CheckedListBox)MidiInList.DropDownControl).Items[ds].ToString();
                return;
            }

            comboBox2.Text = "<Multiple>";
        }

        /// <summary>
        /// Mirrors comboBox2_TextChanged for output devices, bounding the loop by
        /// MidiOut.NumberOfDevices.
        /// </summary>
        private void comboBox1_TextChanged(object sender, EventArgs e)
        {

            int count = 0;
            int ds = 0;

            for (int i = 0; i < MidiOut.NumberOfDevices; i++)
            {
                if (((CheckedListBox)MidiOutList.DropDownControl).GetItemChecked(i))
                {
                    count++;
                    ds = i;
                }
            }

            if (count == 0)
            {
                comboBox1.Text = "<None>";
                return;
            }
            if (count == 1)
            {
                comboBox1.Text = ((CheckedListBox)MidiOutList.DropDownControl).Items[ds].ToString();
                return;
            }



            comboBox1.Text = "<Multiple>";
        }

        private void button25_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks until the variable manager closes.
            ManageVariables mv = new ManageVariables(this);
            mv.ShowDialog();
        }

        private void variableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // With no variables defined, nothing is opened at all.
            if (variables.Count == 0)
            {
                return;
            }

            Type t;

            // The position handed to Type is the end of MapListVw when nothing is selected,
            // otherwise the first selected index; its button11_Click handler is then called
            // directly with this event's arguments.
            if (MapListVw.SelectedIndices.Count == 0)
            {
                t = new Type(this, MapListVw.Items.Count);
            }
            else
            {
                t = new Type(this, MapListVw.SelectedIndices[0]);
            }
            
            t.button11_Click(sender, e);
        }


        #region Preset functions

        private void button23_Click(object sender, EventArgs e)
        {


            // Refreshing before Show makes the window display current values, and Activate brings
            // it forward if it is already open.
            WVar.RefreshAll();
            WVar.Show();
            WVar.Activate();
        }

        private void panel6_MouseClick(object sender, MouseEventArgs e)
        {
            // Opens the Welcome dialog modally on any mouse click on the panel.
            Welcome welcomeDialog = new Welcome(this);
            welcomeDialog.ShowDialog();
        }

        #endregion



        public void SetMode(bool m)
        {
            // Stores the mode flag as given.
            Mode = m;
        }

        private void button26_Click(object sender, EventArgs e)
        {
            // Relies on the Preset dialog having appended the new preset to PresetsList when it
            // returns Yes, so the combo mirrors that last entry by name and selects it.
            Preset PresetDialog = new Preset(this);
            PresetDialog.ShowDialog();
            if (PresetDialog.DialogResult == DialogResult.Yes)
            {
                comboBox5.Items.Add(PresetsList[PresetsList.Count - 1].Name);
                comboBox5.SelectedIndex = PresetsList.Count - 1;
            }
        }

        private void button27_Click(object sender, EventArgs e)
        {
            // Editing, loading, deleting and moving a preset all need a selected entry, because
            // SelectedIndex is also the index into PresetsList.
            if (comboBox5.SelectedIndex < 0)
            {
                return;
            }



            Preset PresetDialog = new Preset(this, comboBox5.SelectedIndex);
            PresetDialog.ShowDialog();
        }

        private void button30_Click(object sender, EventArgs e)
        {
            if (comboBox5.SelectedIndex < 0)
            {
                return;
            }

            // The stored bytes are replayed through ReadSettings with true, then the reader and
            // stream are closed.
            MemoryStream ms = new MemoryStream(PresetsList[comboBox5.SelectedIndex].Data);
            BinaryReader br = new BinaryReader(ms);

            ReadSettings(br, true);
            br.Close();
            ms.Close();
        }

        private void button28_Click(object sender, EventArgs e)
        {
            if (comboBox5.SelectedIndex < 0)
            {
                return;
            }

            if (MessageBox.Show(this, "Are you sure you want to delete this preset?", "Delete a preset", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) ==  DialogResult.Yes)
            {
                // PresetsList is trimmed first, while SelectedIndex still points at the chosen
                // entry, and the combo item at the same index is removed next.
                PresetsList.RemoveAt(comboBox5.SelectedIndex);
                comboBox5.Items.RemoveAt(comboBox5.SelectedIndex);
                comboBox5.SelectedIndex = -1;
                if (comboBox5.Items.Count == 0)
                {
                    comboBox5.Items.Add("");
                    comboBox5.Items.Clear();
                }
            }
        }

        /// <summary>
        /// Moves the selected preset up one place. For example, with [A,B,C] and ds 2, inserting C
        /// at 1 gives [A,C,B,C], and removing index 3 leaves [A,C,B]. The first entry (ds 0) and no
        /// selection (ds -1) return early.
        /// </summary>
        private void button31_Click(object sender, EventArgs e)
        {
            int ds = comboBox5.SelectedIndex;

            if (ds <= 0)
            {
                return;
            }

            comboBox5.Items.Insert(ds - 1, comboBox5.Items[ds]);
            comboBox5.Items.RemoveAt(ds + 1);

            PresetsList.Insert(ds - 1, PresetsList[ds]);
            PresetsList.RemoveAt(ds + 1);

            comboBox5.SelectedIndex = ds - 1;
        }

        /// <summary>
        /// Moves the selected preset down one place. For example, with [A,B,C] and ds 0, inserting
        /// A at 2 gives [A,B,A,C], and removing index 0 leaves [B,A,C] with index 1 selected. The
        /// last entry returns early because ds + 2 would run past the end.
        /// </summary>
        private void button32_Click(object sender, EventArgs e)
        {
            int ds = comboBox5.SelectedIndex;
            if (ds < 0 || ds == comboBox5.Items.Count - 1)
            {
                return;
            }

            comboBox5.Items.Insert(ds + 2, comboBox5.Items[ds]);
            comboBox5.Items.RemoveAt(ds);

            PresetsList.Insert(ds + 2, PresetsList[ds]);
            PresetsList.RemoveAt(ds);

            comboBox5.SelectedIndex = ds + 1;
        }

        private void button29_Click(object sender, EventArgs e)
        {
            PresetOptions PresetOptionsDialog = new PresetOptions(this);

            // The open dialog is registered on the processor while it is shown, and LearnMode is
            // set back to None once the modal call returns.
            _plugin._midiProcessor.presetsDialog = PresetOptionsDialog;
            PresetOptionsDialog.ShowDialog(this);

            _plugin._midiProcessor.LearnMode = (int)LearnModes.None;
        }

        void MidiProcessorUI_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Inputs are stopped before they are closed, and null slots in either device list are
            // skipped.
            foreach (MidiIn m in MidiInDevice)
            {
                if (m != null)
                {
                    m.Stop();
                    m.Close();
                }
            }

            foreach (MidiOut m in MidiOutDevice)
            {
                if (m != null)
                {
                    m.Close();
                }
            }

            
            // The MIDI timer is stopped once all devices are released.
            MidiTimer.Stop();
            
        }

        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Restores the window from the tray by undoing what the Resize handler did: normal
            // state, taskbar entry back, tray icon hidden.
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            notifyIcon.Visible = false;
        }

        private void MidiProcessorUI_Resize(object sender, EventArgs e)
        {
            // Moves to the tray only when the window has been minimized and MinimizeToTray is set;
            // otherwise minimizing behaves normally.
            if (WindowState == FormWindowState.Minimized)
            {
                if (MinimizeToTray)
                {
                    notifyIcon.Visible = true;
                    ShowInTaskbar = false;
                }
            }
        }


        protected override void Dispose(bool disposing)
        {
            // SystemEvents.PowerModeChanged is a static event that would keep this form reachable
            // after disposal. A new delegate with the same target and method compares equal, so it
            // removes the earlier subscription.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            if (disposing && (components != null))
            {
				components.Dispose();
            }
            
			base.Dispose(disposing);
        }
    }
    
}
