using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiProcessor
{
    /// <summary>
    /// Which kind of message to add: one button per MessageTypes value, each opening that kind's
    /// dialog for a new message, inserted into the list at the position on Yes.
    /// </summary>
    internal class Type : Form
    {
        public MidiProcessorUI ui;
        private int position;

        public Type(MidiProcessorUI ui) : this(ui, ui.mList.Count)
        {
        }

        public Type(MidiProcessorUI ui, int position)
        {
            this.ui = ui;
            this.position = position;
            Text = "Add a message";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(220, 11 * 30 + 10);
            foreach (MessageTypes kind in Enum.GetValues(typeof(MessageTypes)))
            {
                Button button = new Button { Text = kind.ToString(), Location = new Point(10, 10 + 30 * (int)kind), Width = 200 };
                button.Click += kind == MessageTypes.Variable ? (EventHandler)button11_Click : delegate { Add(kind); };
                Controls.Add(button);
            }
        }

        public void button11_Click(object sender, EventArgs e)
        {
            Add(MessageTypes.Variable);
        }

        public void Add(MessageTypes kind)
        {
            MidiProcessor mp = ui._plugin._midiProcessor;
            MessageDialog dialog;
            switch (kind)
            {
                case MessageTypes.Note: dialog = mp.controllerDialog = new Controller(this); break;
                case MessageTypes.BankProgramChange: dialog = mp.bankDialog = new BankProgramChange(this); break;
                case MessageTypes.Wait: dialog = mp.waitDialog = new Wait(this); break;
                case MessageTypes.ContController: dialog = mp.contControllerDialog = new ContController(this); break;
                case MessageTypes.SysEx: dialog = mp.sysexDialog = new SysEx(this); break;
                case MessageTypes.AnyMM: dialog = mp.anymmDialog = new AnyMIDIMessage(this); break;
                case MessageTypes.Transform: dialog = mp.transformDialog = new Transform(this); break;
                case MessageTypes.CancelTransform: dialog = new CancelTransform(this); break;
                case MessageTypes.StopContController: dialog = new StopContController(this); break;
                case MessageTypes.SendGroup: dialog = new SendGroup(this); break;
                default: dialog = new Variable(this); break;
            }
            dialog.mItem = new MessageItem { Type = (int)kind, Name = kind.ToString() };
            if (dialog.ShowDialog(ui) == DialogResult.Yes)
            {
                ui.mList.Insert(Math.Min(position, ui.mList.Count), dialog.mItem);
                ui.FillList(false);
            }
            mp.LearnMode = (int)LearnModes.None;
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// A note or controller message: status, data 1 and data 2, each of which may come from a
    /// variable (plus the value set here).
    /// </summary>
    internal class Controller : MessageDialog
    {
        private NumericUpDown data1, data2;
        private ComboBox channelVariable, data1Variable, data2Variable;

        public Controller(Type type) : base(type, "Note or controller")
        {
            StatusFields();
            kind.SelectedIndex = 1;
            data1 = Number("Data 1", 0, 127);
            data2 = Number("Data 2", 0, 127);
            channelVariable = VariableChoice("Channel from variable");
            data1Variable = VariableChoice("Data 1 from variable");
            data2Variable = VariableChoice("Data 2 from variable");
            DestinationField();
            Buttons(LearnModes.Controller);
        }

        protected override void Fill(MessageItem mi)
        {
            if (mi.Channel >= 0x80)
                SetStatus(mi.Channel);
            data1.Value = mi.Param1;
            data2.Value = mi.Param2;
            channelVariable.SelectedIndex = Variable("Channel");
            data1Variable.SelectedIndex = Variable("Param1");
            data2Variable.SelectedIndex = Variable("Param2");
        }

        protected override bool Store(MessageItem mi)
        {
            mi.Channel = Status();
            mi.Param1 = (byte)data1.Value;
            mi.Param2 = (byte)data2.Value;
            mi.Variables["Channel"] = channelVariable.SelectedIndex;
            mi.Variables["Param1"] = data1Variable.SelectedIndex;
            mi.Variables["Param2"] = data2Variable.SelectedIndex;
            return base.Store(mi);
        }

        public override void Learn(byte[] data)
        {
            SetStatus(data[0]);
            data1.Value = Math.Min(127, (int)data[1]);
            data2.Value = Math.Min(127, (int)data[2]);
        }
    }

    /// <summary>
    /// Bank change (controller 0 = Param1, controller 32 = Param2) and program change (Program).
    /// </summary>
    internal class BankProgramChange : MessageDialog
    {
        private CheckBox bank, program;
        private NumericUpDown msb, lsb, number;

        public BankProgramChange(Type type) : base(type, "Bank and program change")
        {
            channel = Number("Channel", 1, 16);
            bank = Check("Bank change");
            msb = Number("Bank (controller 0)", 0, 127);
            lsb = Number("Bank (controller 32)", 0, 127);
            program = Check("Program change");
            number = Number("Program", 0, 127);
            DestinationField();
            Buttons(LearnModes.BankProgramChange);
        }

        protected override void Fill(MessageItem mi)
        {
            channel.Value = (mi.Channel & 0x0F) + 1;
            bank.Checked = mi.BankChangeState;
            msb.Value = Math.Min(127, (int)mi.Param1);
            lsb.Value = Math.Min(127, (int)mi.Param2);
            program.Checked = mi.ProgramChangeState;
            number.Value = Math.Min(127, (int)mi.Program);
        }

        protected override bool Store(MessageItem mi)
        {
            mi.Channel = (byte)(0xB0 + channel.Value - 1);
            mi.BankChangeState = bank.Checked;
            mi.Param1 = (byte)msb.Value;
            mi.Param2 = (byte)lsb.Value;
            mi.ProgramChangeState = program.Checked;
            mi.Program = (byte)number.Value;
            return base.Store(mi);
        }

        public override void Learn(byte[] data)
        {
            channel.Value = (data[0] & 0x0F) + 1;
            if ((data[0] & 0xF0) == 0xC0)
            {
                program.Checked = true;
                number.Value = Math.Min(127, (int)data[1]);
            }
            else if ((data[0] & 0xF0) == 0xB0 && (data[1] == 0 || data[1] == 32))
            {
                bank.Checked = true;
                (data[1] == 0 ? msb : lsb).Value = Math.Min(127, (int)data[2]);
            }
        }
    }

    /// <summary>
    /// A wait: WaitTime milliseconds, or with beats set, beats / "divided by" at the tempo; a
    /// variable may lengthen it by "milliseconds a unit" (Program) times its value. Learn takes the
    /// time from the Learn button to the next incoming message.
    /// </summary>
    internal class Wait : MessageDialog
    {
        private NumericUpDown milliseconds, beats, divider, unit;
        private ComboBox variable;

        public Wait(Type type) : base(type, "Wait")
        {
            milliseconds = Number("Milliseconds", 0, 3600000);
            beats = Number("Beats (0: milliseconds)", 0, 255);
            divider = Number("Beats divided by", 1, 255);
            variable = VariableChoice("Longer by variable");
            unit = Number("Milliseconds a unit", 0, 255);
            Buttons(LearnModes.Wait);
        }

        protected override void Fill(MessageItem mi)
        {
            milliseconds.Value = Math.Max(0, mi.WaitTime);
            beats.Value = mi.Param1;
            divider.Value = Math.Max((byte)1, mi.Param2);
            variable.SelectedIndex = Variable("Wait");
            unit.Value = mi.Program;
        }

        protected override bool Store(MessageItem mi)
        {
            mi.WaitTime = (int)milliseconds.Value;
            mi.Param1 = (byte)beats.Value;
            mi.Param2 = (byte)divider.Value;
            mi.Variables["Wait"] = variable.SelectedIndex;
            mi.Program = (byte)unit.Value;
            return base.Store(mi);
        }

        public override void Learn(byte[] data)
        {
            milliseconds.Value = Math.Min(3600000, (int)(DateTime.Now - learnStart).TotalMilliseconds);
            beats.Value = 0;
        }
    }

    /// <summary>
    /// A fade over time of a controller from Param2 to Program over WaitTime samples.
    /// </summary>
    internal class ContController : MessageDialog
    {
        private NumericUpDown controller, start, end, duration, waitAfter;
        private CheckBox twoWay, cyclic, withWaitAfter, wholeCycle;

        public ContController(Type type) : base(type, "Fade over time")
        {
            StatusFields();
            kind.SelectedIndex = 3;
            controller = Number("Controller", 0, 127);
            start = Number("Start value", 0, 127);
            end = Number("End value", 0, 127);
            duration = Number("Duration (samples)", 1, int.MaxValue);
            twoWay = Check("Two-way");
            cyclic = Check("Cyclic");
            withWaitAfter = Check("Wait after");
            waitAfter = Number("Wait after (samples)", 0, int.MaxValue);
            wholeCycle = Check("Wait after whole cycle");
            DestinationField();
            Buttons(LearnModes.ContController);
        }

        protected override void Fill(MessageItem mi)
        {
            if (mi.Channel >= 0x80)
                SetStatus(mi.Channel);
            controller.Value = Math.Min(127, (int)mi.Param1);
            start.Value = Math.Min(127, (int)mi.Param2);
            end.Value = Math.Min(127, (int)mi.Program);
            duration.Value = Math.Max(1, mi.WaitTime);
            twoWay.Checked = mi.TwoWay;
            cyclic.Checked = mi.Cyclic;
            withWaitAfter.Checked = mi.WithWaitAfter;
            waitAfter.Value = Math.Max(0, mi.WaitAfter);
            wholeCycle.Checked = mi.WithWaitAfterWholeCycle;
        }

        protected override bool Store(MessageItem mi)
        {
            mi.Channel = Status();
            mi.Param1 = (byte)controller.Value;
            mi.Param2 = (byte)start.Value;
            mi.Program = (byte)end.Value;
            mi.WaitTime = (int)duration.Value;
            mi.TwoWay = twoWay.Checked;
            mi.Cyclic = cyclic.Checked;
            mi.WithWaitAfter = withWaitAfter.Checked;
            mi.WaitAfter = (int)waitAfter.Value;
            mi.WithWaitAfterWholeCycle = wholeCycle.Checked;
            return base.Store(mi);
        }

        public override void Learn(byte[] data)
        {
            SetStatus(data[0]);
            controller.Value = Math.Min(127, (int)data[1]);
        }
    }

    /// <summary>
    /// System exclusive bytes, written in hex.
    /// </summary>
    internal class SysEx : MessageDialog
    {
        private TextBox bytes;

        public SysEx(Type type) : base(type, "System exclusive")
        {
            bytes = Field("Bytes (hex)", new TextBox());
            DestinationField();
            Buttons(LearnModes.SysEx);
        }

        protected override void Fill(MessageItem mi)
        {
            Learn(mi.SysExData ?? new byte[0]);
        }

        protected override bool Store(MessageItem mi)
        {
            try
            {
                mi.SysExData = bytes.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return false;
            }
            return base.Store(mi);
        }

        public override void Learn(byte[] data)
        {
            bytes.Text = BitConverter.ToString(data).Replace("-", " ");
        }
    }

    /// <summary>
    /// Any three-byte MIDI message: the status byte and two data bytes as they are.
    /// </summary>
    internal class AnyMIDIMessage : MessageDialog
    {
        private NumericUpDown status, data1, data2;

        public AnyMIDIMessage(Type type) : base(type, "Any MIDI message")
        {
            status = Number("Status", 0, 255);
            data1 = Number("Data 1", 0, 255);
            data2 = Number("Data 2", 0, 255);
            DestinationField();
            Buttons(LearnModes.AnyMM);
        }

        protected override void Fill(MessageItem mi)
        {
            Learn(new[] { mi.Channel, mi.Param1, mi.Param2 });
        }

        protected override bool Store(MessageItem mi)
        {
            mi.Channel = (byte)status.Value;
            mi.Param1 = (byte)data1.Value;
            mi.Param2 = (byte)data2.Value;
            return base.Store(mi);
        }

        public override void Learn(byte[] data)
        {
            status.Value = data[0];
            data1.Value = data[1];
            data2.Value = data[2];
        }
    }

    /// <summary>
    /// A transformation: incoming messages that match Trans1 (channels, kinds, data rules) become
    /// Trans2; with Filter they are dropped instead.
    /// </summary>
    internal class Transform : MessageDialog
    {
        private static readonly string[] Rules = { "Any", "Equal to from", "From .. to" };
        private static readonly string[] Writes = { "Keep", "Set to from", "Scale into from .. to" };
        private CheckedListBox channels, kinds;
        private ComboBox[] types = new ComboBox[4];
        private NumericUpDown[] values = new NumericUpDown[8];
        private CheckBox filter;

        public Transform(Type type) : base(type, "Transformation")
        {
            channels = List("Channels", Enumerable.Range(1, 16).Select(c => c.ToString()));
            kinds = List("Kinds", Kinds);
            for (int i = 0; i < 4; i++)
            {
                if (i == 2)
                {
                    filter = Check("Filter (drop them)");
                    StatusFields();
                }
                string data = (i < 2 ? "In: " : "Out: ") + "data " + (i % 2 + 1);
                types[i] = Choice(data, i < 2 ? Rules : Writes);
                values[2 * i] = Number(data + " from", 0, 127);
                values[2 * i + 1] = Number(data + " to", 0, 127);
            }
            Buttons(LearnModes.Transform);
        }

        private int[] Rule(TriggerItem t)
        {
            return new[] { t.ControllerType, t.ControllerV1, t.ControllerV2, t.ValueType, t.ValueV1, t.ValueV2 };
        }

        protected override void Fill(MessageItem mi)
        {
            for (int c = 0; c < 16; c++)
                channels.SetItemChecked(c, mi.Trans1.Channel.Contains(c));
            for (int k = 0; k < 7; k++)
                kinds.SetItemChecked(k, mi.Trans1.Status.Contains(0x80 + 16 * k));
            filter.Checked = mi.Trans1.Filter;
            SetStatus((byte)(mi.Trans2.Status[0] | mi.Trans2.Channel[0]));
            int[] rule = Rule(mi.Trans1).Concat(Rule(mi.Trans2)).ToArray();
            for (int i = 0; i < 4; i++)
            {
                types[i].SelectedIndex = Math.Min(2, rule[3 * i]);
                values[2 * i].Value = Math.Min(127, rule[3 * i + 1]);
                values[2 * i + 1].Value = Math.Min(127, rule[3 * i + 2]);
            }
        }

        protected override bool Store(MessageItem mi)
        {
            if (channels.CheckedIndices.Count == 0)
                return false;
            mi.Trans1.Channel = channels.CheckedIndices.Cast<int>().ToList();
            mi.Trans1.Status = kinds.CheckedIndices.Cast<int>().Select(k => 0x80 + 16 * k).ToList();
            mi.Trans1.Filter = filter.Checked;
            mi.Trans2.Status[0] = Status() & 0xF0;
            mi.Trans2.Channel[0] = Status() & 0x0F;
            TriggerItem[] rule = { mi.Trans1, mi.Trans1, mi.Trans2, mi.Trans2 };
            for (int i = 0; i < 4; i += 2)
            {
                rule[i].ControllerType = types[i].SelectedIndex;
                rule[i].ControllerV1 = (int)values[2 * i].Value;
                rule[i].ControllerV2 = (int)values[2 * i + 1].Value;
                rule[i].ValueType = types[i + 1].SelectedIndex;
                rule[i].ValueV1 = (int)values[2 * i + 2].Value;
                rule[i].ValueV2 = (int)values[2 * i + 3].Value;
            }
            return true;
        }

        public override void Learn(byte[] data)
        {
            channels.SetItemChecked(data[0] & 0x0F, true);
            kinds.SetItemChecked(Math.Max(0, Math.Min(6, (data[0] >> 4) - 8)), true);
            types[0].SelectedIndex = 1;
            values[0].Value = Math.Min(127, (int)data[1]);
        }
    }

    /// <summary>
    /// A choice of list messages of one kind (or of groups) that a message acts on.
    /// </summary>
    internal class TargetsDialog : MessageDialog
    {
        protected CheckedListBox targets;
        private MessageTypes targetKind;

        public TargetsDialog(Type type, string title, string label, MessageTypes targetKind) : base(type, title)
        {
            this.targetKind = targetKind;
            targets = List(label, Candidates().Select(m => m.Name));
        }

        protected MessageItem[] Candidates()
        {
            return ui.mList.Where(m => m.Type == (int)targetKind).ToArray();
        }

        protected override void Fill(MessageItem mi)
        {
            MessageItem[] candidates = Candidates();
            for (int i = 0; i < candidates.Length; i++)
                targets.SetItemChecked(i, mi.MessagesToStop.Contains(candidates[i]));
        }

        protected override bool Store(MessageItem mi)
        {
            MessageItem[] candidates = Candidates();
            mi.MessagesToStop = targets.CheckedIndices.Cast<int>().Select(i => candidates[i]).ToList();
            return base.Store(mi);
        }
    }

    internal class CancelTransform : TargetsDialog
    {
        public CancelTransform(Type type) : base(type, "Cancel transformations", "Transformations", MessageTypes.Transform)
        {
            Buttons(LearnModes.None);
        }
    }

    /// <summary>
    /// Stops cyclic fades: the counted stop (-3) or the foot-switch stop (-4, Param1 = 1).
    /// </summary>
    internal class StopContController : TargetsDialog
    {
        private CheckBox footSwitch;

        public StopContController(Type type) : base(type, "Stop cyclic repetition", "Fades", MessageTypes.ContController)
        {
            footSwitch = Check("Foot-switch stop");
            Buttons(LearnModes.None);
        }

        protected override void Fill(MessageItem mi)
        {
            base.Fill(mi);
            footSwitch.Checked = mi.Param1 == 1;
        }

        protected override bool Store(MessageItem mi)
        {
            mi.Param1 = (byte)(footSwitch.Checked ? 1 : 0);
            return base.Store(mi);
        }
    }

    /// <summary>
    /// Sends the messages of the chosen groups (GroupNum: indexes into the window's groups).
    /// </summary>
    internal class SendGroup : MessageDialog
    {
        private CheckedListBox chosen;

        public SendGroup(Type type) : base(type, "Send groups")
        {
            chosen = List("Groups", ui.groups.Select(g => g.Name));
            Buttons(LearnModes.None);
        }

        protected override void Fill(MessageItem mi)
        {
            for (int i = 0; i < chosen.Items.Count; i++)
                chosen.SetItemChecked(i, mi.GroupNum.Contains(i));
        }

        protected override bool Store(MessageItem mi)
        {
            mi.GroupNum = chosen.CheckedIndices.Cast<int>().ToList();
            return base.Store(mi);
        }
    }

    /// <summary>
    /// Sets, increases or decreases variables (their indexes in Trans1.Channel; the operation in
    /// Param1, the argument in WaitTime).
    /// </summary>
    internal class Variable : MessageDialog
    {
        private CheckedListBox chosen;
        private ComboBox operation;
        private NumericUpDown argument;

        public Variable(Type type) : base(type, "Variables")
        {
            chosen = List("Variables", ui.variables.Select(v => v.Name));
            operation = Choice("Operation", new[] { "Set", "Increase", "Decrease" });
            argument = Number("Value", -100000, 100000);
            Buttons(LearnModes.None);
        }

        protected override void Fill(MessageItem mi)
        {
            for (int i = 0; i < chosen.Items.Count; i++)
                chosen.SetItemChecked(i, mi.Trans1.Channel.Contains(i));
            operation.SelectedIndex = Math.Min(2, (int)mi.Param1);
            argument.Value = mi.WaitTime;
        }

        protected override bool Store(MessageItem mi)
        {
            if (chosen.CheckedIndices.Count == 0)
                return false;
            mi.Trans1.Channel = chosen.CheckedIndices.Cast<int>().ToList();
            mi.Param1 = (byte)operation.SelectedIndex;
            mi.WaitTime = (int)argument.Value;
            return true;
        }
    }
}
