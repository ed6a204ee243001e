/*
 * Handles the editor window's events for its list of MIDI message items, its two checked
 * drop-downs and its send buttons. Double-clicking an item opens the edit dialog for that item's
 * message type, and confirming with Yes refreshes the list. The channel drop-down keeps its rows
 * (<None>, channels 1–16, Omni) consistent and shows them as text. The output-device drop-down
 * opens and closes NAudio MidiOut devices, held in two parallel lists. The send methods push items
 * into the plugin's MessageEvents collection under a lock, either appended in list order or pushed
 * to the front in reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Jacobi.Vst.Framework;
using NAudio.Midi;

namespace MidiProcessor
{
    partial class MidiProcessorUI : Form
    {
        #region GUI Events

        /// <summary>
        /// Hit-tests the double-click position rather than reading the current selection, so the
        /// item under the pointer is the one edited even if the selection differs.
        /// </summary>
        private void MapListVw_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo hit = MapListVw.HitTest(e.Location);
            if (hit.Item != null)
            {
                hit.Item.Selected = true;
                // The item's Tag holds its MessageItem, and the cast to MessageTypes picks which
                // dialog edits it; a Note item is edited in the Controller dialog.
                MessageItem smi = (MessageItem)hit.Item.Tag;
                switch ((MessageTypes)smi.Type)
                {
                    case MessageTypes.Note:
                        {
                            // Each dialog is built fresh per edit, and some are also stored on the
                            // processor (here controllerDialog) so it can reach the open dialog
                            // while it is shown.
                            Controller controllerDialog = new Controller(new Type(this));
                            _plugin._midiProcessor.controllerDialog = controllerDialog;
                            controllerDialog.mItem = (MessageItem)hit.Item.Tag;
                            // Only a Yes result counts as a confirmed edit; any other result
                            // leaves the list display untouched.
                            if (controllerDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                // An item with a Linked partner has the change passed to
                                // UpdateItems before the list is rebuilt, so the redraw shows both
                                // items in their edited state.
                                if (controllerDialog.mItem.Linked != null)
                                    this.UpdateItems(controllerDialog.mItem);
                                // FillList(true) rebuilds the list view from the edited items, so
                                // the new values appear without reselecting anything.
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.BankProgramChange:
                        {
                            BankProgramChange bankProgramChange = new BankProgramChange(new Type(this));
                            _plugin._midiProcessor.bankDialog = bankProgramChange;
                            bankProgramChange.mItem = (MessageItem)hit.Item.Tag;
                            if (bankProgramChange.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (bankProgramChange.mItem.Linked != null)
                                    this.UpdateItems(bankProgramChange.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.Wait:
                        {
                            Wait waitDialog = new Wait(new Type(this));
                            _plugin._midiProcessor.waitDialog = waitDialog;
                            waitDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (waitDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (waitDialog.mItem.Linked != null)
                                    this.UpdateItems(waitDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.ContController:
                        {
                            ContController contControllerDialog = new ContController(new Type(this));
                            _plugin._midiProcessor.contControllerDialog = contControllerDialog;
                            contControllerDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (contControllerDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (contControllerDialog.mItem.Linked != null)
                                    this.UpdateItems(contControllerDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.SysEx:
                        {
                            SysEx sysexDialog = new SysEx(new Type(this));
                            _plugin._midiProcessor.sysexDialog = sysexDialog;
                            sysexDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (sysexDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (sysexDialog.mItem.Linked != null)
                                    this.UpdateItems(sysexDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.AnyMM:
                        {
                            AnyMIDIMessage anymmDialog = new AnyMIDIMessage(new Type(this));
                            _plugin._midiProcessor.anymmDialog = anymmDialog;
                            anymmDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (anymmDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (anymmDialog.mItem.Linked != null)
                                    this.UpdateItems(anymmDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.Transform:
                        {
                            Transform transformDialog = new Transform(new Type(this));
                            _plugin._midiProcessor.transformDialog = transformDialog;
                            transformDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (transformDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (transformDialog.mItem.Linked != null)
                                    this.UpdateItems(transformDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.CancelTransform:
                        {
                            // Unlike the earlier cases, the CancelTransform, StopContController,
                            // SendGroup and Variable dialogs are not stored on the processor.
                            CancelTransform cancelDialog = new CancelTransform(new Type(this));
                            cancelDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (cancelDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (cancelDialog.mItem.Linked != null)
                                    this.UpdateItems(cancelDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.StopContController:
                        {
                            StopContController stopDialog = new StopContController(new Type(this));
                            stopDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (stopDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (stopDialog.mItem.Linked != null)
                                    this.UpdateItems(stopDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.SendGroup:
                        {
                            SendGroup sendDialog = new SendGroup(new Type(this));
                            sendDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (sendDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (sendDialog.mItem.Linked != null)
                                    this.UpdateItems(sendDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                    case MessageTypes.Variable:
                        {
                            Variable variableDialog = new Variable(new Type(this));
                            variableDialog.mItem = (MessageItem)hit.Item.Tag;
                            if (variableDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (variableDialog.mItem.Linked != null)
                                    this.UpdateItems(variableDialog.mItem);
                                FillList(true);
                            }
                            break;
                        }
                }
            }
            // Runs after every double-click, including one on empty space or after a cancelled
            // dialog, so the processor always leaves learn mode here.
            _plugin._midiProcessor.LearnMode = (int)LearnModes.None;
        }
        #endregion

        #region Aux Methods
        /// <summary>
        /// Rebuilds the channel combo text from the check states of its drop-down, whose row 0 is
        /// &lt;None&gt;, rows 1–16 are channels and row 17 is Omni.
        /// </summary>
        public void UpdateMidiOutChannelList()
        {
            CheckedListBox dropDown = (CheckedListBox)customComboBox1.DropDownControl;
            // <None> takes precedence over Omni, and both take precedence over individual
            // channels, when several rows happen to be checked.
            if (dropDown.GetItemChecked(0))
            {
                customComboBox1.Text = "<None>";
            }
            else if (dropDown.GetItemChecked(17))
            {
                customComboBox1.Text = "Omni";
            }
            else
            {
                // Builds a comma list of checked channels, e.g. rows 1, 3 and 10 give "1,3,10";
                // with no row checked at all the text ends up empty.
                String text = "";
                for (int i = 1; i < 17; i++)
                {
                    if (dropDown.GetItemChecked(i))
                        text += i.ToString() + ",";
                }
                // Drops the trailing comma left by the loop; the guard avoids Remove(-1) when
                // nothing was appended.
                if (text.Length > 0)
                    text = text.Remove(text.Length - 1);
                customComboBox1.Text = text;
            }
        }

        /// <summary>
        /// Keeps the drop-down's rows mutually consistent after a click: &lt;None&gt; excludes
        /// everything else, and Omni means all 16 channels are checked.
        /// </summary>
        public void customComboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            CheckedListBox list = (CheckedListBox)customComboBox1.DropDownControl;
            if (list.SelectedIndex > -1)
            {
                // Checking <None> clears every channel and Omni at once.
                if (list.SelectedIndex == 0 && list.GetItemChecked(0))
                {
                    for (int i = 1; i <= 17; i++)
                        list.SetItemChecked(i, false);
                    customComboBox1.Text = "<None>";
                } else if (list.SelectedIndex == 0 && !list.GetItemChecked(0))
                {
                    // Clicking an already checked <None> row leaves it checked, so <None> can only
                    // be left by checking a channel or Omni.
                    list.SetItemChecked(0, true);
                }else if (list.SelectedIndex > 0 && list.SelectedIndex < 17) // 1 - 16 
                {
                    // Checking a channel clears <None> and lists the checked channels, e.g. "2,5".
                    if (list.GetItemChecked(list.SelectedIndex))
                    {
                        list.SetItemChecked(0, false);
                        String text = "";
                        for (int i = 1; i < 17; i++)
                        {
                            if (list.GetItemChecked(i))
                                text += i.ToString() + ",";
                        }
                        if (text.Length > 0)
                            text = text.Remove(text.Length - 1);
                        customComboBox1.Text = text;
                        // With <None> just cleared and Omni unchecked, a count of 16 means every
                        // channel row is checked, so Omni is checked as well and shown instead of
                        // the list, while rows 1–16 stay checked.
                        if (list.CheckedItems.Count == 16)
                        {
                            list.SetItemChecked(17, true);
                            customComboBox1.Text = "Omni";
                        }
                    }
                    else
                    {
                        // Unchecking any channel clears Omni, e.g. from Omni with all channels,
                        // unchecking 5 leaves "1,2,3,4,6,...,16".
                        list.SetItemChecked(17, false);
                        String text = "";
                        for (int i = 1; i < 17; i++)
                        {
                            if (list.GetItemChecked(i))
                                text += i.ToString() + ",";
                        }
                        if (text.Length > 0)
                            text = text.Remove(text.Length - 1);
                        customComboBox1.Text = text;
                        // A count of 0 means no row is checked at all, since <None> was already
                        // clear and Omni was just cleared, so <None> is checked again.
                        if (list.CheckedItems.Count == 0)
                        {
                            list.SetItemChecked(0, true);
                            customComboBox1.Text = "<None>";
                        }
                    }
                }
                else if (list.GetItemChecked(17))
                {
                    // Checking Omni clears <None> and checks every channel row.
                    list.SetItemChecked(0, false);
                    for (int i = 1; i <= 16; i++)
                        list.SetItemChecked(i, true);
                    customComboBox1.Text = "Omni";
                } else
                {
                    // Unchecking Omni falls back to <None> rather than keeping the individual
                    // channels.
                    list.SetItemChecked(0, true);
                    for (int i = 1; i <= 17; i++)
                        list.SetItemChecked(i, false);
                    customComboBox1.Text = "<None>";
                }

                // A click on the Omni row that leaves it unchecked also ends with <None> checked
                // and shown.
                if (!list.GetItemChecked(17) && list.SelectedIndex == 17)
                {
                    list.SetItemChecked(0, true);
                    customComboBox1.Text = "<None>";
                }

                // Clearing the selection lets a second click on the same row change SelectedIndex
                // again and so re-raise this handler.
                list.SetSelected(list.SelectedIndex, false);

            }
        }

        private void MapListVw_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Mirrors checkbox changes into the item's Enabled flag by toggling it, so Enabled stays
        /// in step only if it matched the checkbox before the change.
        /// </summary>
        private void MapListVw_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // The Contains guard limits toggling to items already in the list view's Items
            // collection.
            if (MapListVw.Items.Contains(e.Item))
            {
                ((MessageItem)e.Item.Tag).Enabled = !((MessageItem)e.Item.Tag).Enabled;
            }
        }

        private void MapListVw_DoubleClick(object sender, EventArgs e)
        {
            // Only a single selected item is flipped; the Checked change raises ItemChecked, which
            // in turn toggles that item's Enabled flag.
            if (MapListVw.SelectedItems.Count == 1)
                MapListVw.SelectedItems[0].Checked = !MapListVw.SelectedItems[0].Checked;
        }
        #endregion

        #region Console Operations
        private void MidiNoteMapperUI_Load(object sender, EventArgs e)
        {
            #region Run as Background with Startup Parameters
            // Sets the working directory to the folder of the running assembly, so relative paths
            // used later resolve there instead of in the launch folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            string[] args = Environment.GetCommandLineArgs();

            // GetCommandLineArgs puts the program path at index 0, so a length above 1 means a
            // startup argument was passed.
            if (args.Length > 1)
            {
                // The first startup argument is treated as the path of a binary settings file.
                string filename = args[1];
                try
                {
                    // The using block closes the reader, and with it the file stream, once
                    // ReadSettings(…, true) returns or throws.
                    using (BinaryReader binRead = new BinaryReader(new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read)))
                    {
                        ReadSettings(binRead, true);
                    }
                }
                catch (Exception)
                {
                }
                // StartMinimized is consulted only when a startup argument was given, after the
                // read attempt, whether or not the read succeeded.
                if (StartMinimized)
                    this.WindowState = FormWindowState.Minimized;
            }
            #endregion
        }

        //Change Selected Output device
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The output drop-down lists the MIDI out devices by index, so a row index doubles as
            // the NAudio device number.
            CheckedListBox dropDown = (CheckedListBox)comboBox1.DropDownControl;
            int index = dropDown.SelectedIndex;
            if (index < 0)
                return;
            // Rows at or beyond NumberOfDevices skip device handling but still refresh the text
            // and clear the selection below.
            if (index < MidiOut.NumberOfDevices)
            {
                if (dropDown.GetItemChecked(index))
                {
                    // mouts holds opened device numbers and MidiOutDevice holds the matching
                    // MidiOut objects at the same positions, so the two lists must always change
                    // together.
                    if (!mouts.Contains(index))
                    {
                        try
                        {
                            // The device is added before its number, so if the MidiOut constructor
                            // throws, neither list changes.
                            MidiOutDevice.Add(new MidiOut(index));
                            mouts.Add(index);
                        }
                        catch (NAudio.MmException ex)
                        {
                            // AlreadyAllocated gets a message naming the device's product; every
                            // other MmException shows its own message.
                            NAudio.MmResult result = ex.Result;

                            if (result == NAudio.MmResult.AlreadyAllocated)
                            {
                                MessageBox.Show("Device " + MidiOut.DeviceInfo(index).ProductName + " has been already allocated.",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                            else
                            {
                                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                        }
                    }
                }
                else
                {
                    // Unchecking an opened device closes it and removes it from both lists at one
                    // position, e.g. mouts [2,0] with row 0 unchecked closes MidiOutDevice[1] and
                    // leaves mouts [2].
                    if (mouts.Contains(index))
                    {
                        MidiOutDevice[mouts.FindIndex(j => j == index)].Close();
                        MidiOutDevice.RemoveAt(mouts.FindIndex(j => j == index));
                        mouts.Remove(index);
                    }
                }
            }
            // Passes the same sender and arguments to comboBox1_TextChanged after each device
            // change.
            comboBox1_TextChanged(sender, e);

            // Clears the selection so clicking the same row again re-raises this handler.
            dropDown.SetSelected(dropDown.SelectedIndex, false);
        }

        private void SendBtn_Click(object sender, EventArgs e)
        {
            // With no output device open, nothing is queued.
            if (MidiOutDevice.Count == 0)
                return;

            if (MapListVw.SelectedItems.Count > 0)
            {
                // At the front each message goes before the one queued before it, so the
                // selection is walked backwards there, as in SendAll.
                IEnumerable<ListViewItem> selected = MapListVw.SelectedItems.Cast<ListViewItem>();
                // Locks MessageEvents so the processor does not read or change the queue while
                // items are being added to it.
                lock (_plugin._midiProcessor.MessageEvents)
                {
                    // With selections A, B and C, the end mode queues A, B, C; the front mode
                    // visits C, B, A, and each goes to the front, which again leaves A, B, C
                    // first.
                    foreach (ListViewItem item in ManualSendOnTheEnd ? selected : selected.Reverse())
                    {
                        MessageItem mi = (MessageItem)item.Tag;
                        PutMessageItemInQueue(mi, ManualSendOnTheEnd);
                    }
                }
            }
        }
        private void SendAllBtn_Click(object sender, EventArgs e)
        {
            SendAll();
        }
        /// <summary>
        /// Queues every item in mList, whether enabled or not, keeping list order in both queue
        /// modes.
        /// </summary>
        public void SendAll()
        {
            if (MidiOutDevice.Count == 0)
                return;

            // Takes the same lock as SendBtn_Click, so a send cannot interleave with another.
            VstEventCollection eventQueue = _plugin._midiProcessor.MessageEvents;
            lock (eventQueue)
            {
                // Appending walks forward; the return inside the lock still releases it.
                if (ManualSendOnTheEnd)
                {
                    for (int i = 0; i < mList.Count; i++)
                    {
                        PutMessageItemInQueue(mList[i], true);
                    }
                    return;
                }

                // Walking backward while pushing each item to the front leaves the queue head in
                // list order, e.g. items 0,1,2 pushed as 2,1,0 end up as 0,1,2.
                for (int i = mList.Count - 1; i >= 0; i--)
                {
                    PutMessageItemInQueue(mList[i], false);
                }
            }
        }
        #endregion

        /// <summary>
        /// A button click is a manual send, so it uses the ManualSendOnTheEnd setting rather than
        /// forcing the end of the queue.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            this.SendEnabled(false);
        }

        /// <summary>
        /// Queues only items whose Enabled flag is set, keeping list order.
        /// </summary>
        public void SendEnabled(Boolean Automatic)
        {
            if (MidiOutDevice.Count == 0)
                return;

            VstEventCollection eventQueue = _plugin._midiProcessor.MessageEvents;
            lock (eventQueue)
            {
                // Automatic sends always append in list order, whatever ManualSendOnTheEnd says.
                if (Automatic || ManualSendOnTheEnd)
                {
                    for (int i = 0; i < mList.Count; i++)
                    {
                        MessageItem mi = mList[i];
                        // Disabled items are skipped, e.g. of items 0,1,2 with 1 disabled, only 0
                        // and 2 are queued.
                        if (mi.Enabled)
                        {
                            PutMessageItemInQueue(mi, true);
                        }
                    }
                    return;
                }

                // Manual sends that go to the front walk backward for the same ordering reason as
                // SendAll.
                for (int i = mList.Count - 1; i >= 0; i--)
                {
                    MessageItem mi = mList[i];
                    if (mi.Enabled)
                    {
                        PutMessageItemInQueue(mi, false);
                    }
                }
            }
        }
    }
}
