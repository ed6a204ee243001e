using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MidiProcessor
{
    /// <summary>
    /// Adds, edits and removes the window's variables.
    /// </summary>
    internal class ManageVariables : DialogBase
    {
        private ListBox list;
        private TextBox name, description;
        private NumericUpDown lower, upper, value;
        private ComboBox kind;
        private CheckBox up;

        public ManageVariables(MidiProcessorUI ui) : base(ui, "Variables")
        {
            list = Field("Variables", new ListBox { Height = 100 });
            name = Field("Name", new TextBox());
            description = Field("Description", new TextBox());
            lower = Number("Lower bound", -100000, 100000);
            upper = Number("Upper bound", -100000, 100000);
            kind = Choice("At the bounds", new[] { "Stop", "Wrap", "Go back" });
            up = Check("Going up");
            value = Number("Value", -100000, 100000);
            Button("Add", 10, delegate { ui.variables.Add(Store(new Var())); Fill(); });
            Button("Apply", 100, delegate { if (list.SelectedIndex >= 0) Store(ui.variables[list.SelectedIndex]); Fill(); });
            Button("Remove", 190, delegate { if (list.SelectedIndex >= 0) Remove(list.SelectedIndex); Fill(); });
            CancelButton = Button("Close", 280, delegate { Close(); });
            list.SelectedIndexChanged += delegate
            {
                if (list.SelectedIndex < 0)
                    return;
                Var v = ui.variables[list.SelectedIndex];
                name.Text = v.Name;
                description.Text = v.Description;
                lower.Value = v.LBound;
                upper.Value = v.UBound;
                kind.SelectedIndex = v.Type;
                up.Checked = v.Up;
                value.Value = v.Value;
            };
            Fill();
        }

        private void Fill()
        {
            list.Items.Clear();
            list.Items.AddRange(ui.variables.Select(v => (object)v.Name).ToArray());
            ui.WVar.RefreshAll();
        }

        /// <summary>
        /// Removes variable index. Messages hold variables by index (1-based in Variables, 0-based
        /// in a variable message's Trans1.Channel): those on a later variable keep it, and those on
        /// this one no longer take a variable. A variable that is the only one of a variable message
        /// stays, as that message needs one.
        /// </summary>
        private void Remove(int index)
        {
            if (ui.mList.Any(m => m.Type == (int)MessageTypes.Variable && m.Trans1.Channel.SequenceEqual(new[] { index })))
                return;
            ui.variables.RemoveAt(index);
            // Linked twins share these objects, so each is renumbered once.
            foreach (Dictionary<string, int> variables in ui.mList.Select(m => m.Variables).Distinct())
            {
                foreach (string key in variables.Keys.ToList())
                {
                    int v = variables[key];
                    variables[key] = v > index + 1 ? v - 1 : v == index + 1 ? 0 : v;
                }
            }
            foreach (TriggerItem t in ui.mList.Where(m => m.Type == (int)MessageTypes.Variable).Select(m => m.Trans1).Distinct())
                t.Channel = t.Channel.Where(v => v != index).Select(v => v > index ? v - 1 : v).ToList();
        }

        private Var Store(Var v)
        {
            v.Name = name.Text;
            v.Description = description.Text;
            v.LBound = (int)lower.Value;
            v.UBound = (int)upper.Value;
            v.Type = kind.SelectedIndex;
            v.Up = up.Checked;
            v.Value = (int)value.Value;
            return v;
        }
    }

    /// <summary>
    /// Every variable with its value. It is shown again and again, so closing only hides it.
    /// </summary>
    internal class WatchVar : Form
    {
        private MidiProcessorUI ui;
        private ListView list = new ListView { View = View.Details, Dock = DockStyle.Fill };

        public WatchVar(MidiProcessorUI ui)
        {
            this.ui = ui;
            Text = "Variables";
            ClientSize = new Size(260, 200);
            list.Columns.Add("Variable", 150);
            list.Columns.Add("Value", 80);
            Controls.Add(list);
        }

        public void RefreshAll()
        {
            list.Items.Clear();
            foreach (Var v in ui.variables)
                list.Items.Add(new ListViewItem(new[] { v.Name, v.Value.ToString() }));
        }

        public void Refresh(int index)
        {
            if (index < list.Items.Count)
                list.Items[index].SubItems[1].Text = ui.variables[index].Value.ToString();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// The notice that no licence was found: the program runs in demo mode.
    /// </summary>
    internal class Welcome : DialogBase
    {
        public Welcome() : this(null)
        {
        }

        public Welcome(MidiProcessorUI ui) : base(ui, "Welcome")
        {
            Field("", new Label { Text = "No licence was found, so MidiProcessor runs in demo mode: it stops processing 15 minutes after the start.", Height = 60 });
            AcceptButton = Button("OK", 285, delegate { Close(); });
        }
    }

    /// <summary>
    /// A new scene from the current settings, or (with its index) a scene's name and state.
    /// </summary>
    internal class Preset : DialogBase
    {
        private TextBox name;
        private CheckBox enabled;

        public Preset(MidiProcessorUI ui) : this(ui, -1)
        {
        }

        public Preset(MidiProcessorUI ui, int index) : base(ui, "Scene")
        {
            name = Field("Name", new TextBox());
            enabled = Check("Enabled");
            enabled.Checked = true;
            if (index >= 0)
            {
                name.Text = ui.PresetsList[index].Name;
                enabled.Checked = ui.PresetsList[index].Enabled;
            }
            Buttons(delegate
            {
                if (index < 0)
                {
                    MemoryStream data = new MemoryStream();
                    ui.WriteSettings(new BinaryWriter(data));
                    ui.PresetsList.Add(new PresetItem { Name = name.Text, Enabled = enabled.Checked, Data = data.ToArray() });
                }
                else
                {
                    ui.PresetsList[index].Name = name.Text;
                    ui.PresetsList[index].Enabled = enabled.Checked;
                    ui.PresetsCombo.Items[index] = name.Text;
                }
                DialogResult = DialogResult.Yes;
            });
        }
    }

    /// <summary>
    /// The controller assignments: status, channel and controller (data 1) of each action, each
    /// with a Learn button; and how manual sends queue.
    /// </summary>
    internal class PresetOptions : DialogBase
    {
        private static readonly string[] Actions = { "PrevScene", "NextScene", "SceneNo", "Prev", "Next", "MessageNo", "ClearEvents", "SendAll", "SendEnabled" };
        private static readonly string[] Titles = { "Previous scene", "Next scene", "Scene number", "Previous message", "Next message", "Message number", "Clear events", "Send all", "Send enabled" };
        private ComboBox[] kinds = new ComboBox[9];
        private NumericUpDown[] channels = new NumericUpDown[9], controllers = new NumericUpDown[9];
        private CheckBox enabledOnly, onTheEnd;
        private int learning;

        public PresetOptions(MidiProcessorUI ui) : base(ui, "Scene options")
        {
            Controls.Add(new Label { Text = "Kind, channel, controller (data 1)", Location = new Point(135, top), Width = 300 });
            for (int i = 0; i < 9; i++)
            {
                int action = i;
                top += 26;
                kinds[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(135, top), Width = 120 };
                kinds[i].Items.AddRange(new[] { "<None>" }.Concat(MessageDialog.Kinds).ToArray<object>());
                channels[i] = new NumericUpDown { Minimum = 1, Maximum = 16, Location = new Point(260, top), Width = 50 };
                controllers[i] = new NumericUpDown { Maximum = 127, Location = new Point(315, top), Width = 55 };
                Button learn = new Button { Text = "Learn", Location = new Point(375, top), Width = 60 };
                learn.Click += delegate
                {
                    learning = action;
                    ui._plugin._midiProcessor.LearnMode = (int)LearnModes.Presets;
                };
                Controls.AddRange(new Control[] { new Label { Text = Titles[i], Location = new Point(10, top + 4), Width = 120 }, kinds[i], channels[i], controllers[i], learn });
                int status = Get(Actions[i] + "Status");
                kinds[i].SelectedIndex = status >= 0x80 ? Math.Min(7, (status >> 4) - 7) : 0;
                channels[i].Value = Math.Min(15, Math.Max(0, Get(Actions[i] + "Channel"))) + 1;
                controllers[i].Value = Math.Min(127, Math.Max(0, Get(Actions[i] + "Controller")));
            }
            top += 34;
            enabledOnly = Check("Scenes send enabled only");
            enabledOnly.Checked = ui.SendEnabledOnly;
            onTheEnd = Check("Manual sends at the end");
            onTheEnd.Checked = ui.ManualSendOnTheEnd;
            ClientSize = new Size(445, ClientSize.Height);
            Buttons(delegate
            {
                for (int i = 0; i < 9; i++)
                {
                    Set(Actions[i] + "Status", kinds[i].SelectedIndex == 0 ? 0 : 0x70 + 16 * kinds[i].SelectedIndex);
                    Set(Actions[i] + "Channel", (int)channels[i].Value - 1);
                    Set(Actions[i] + "Controller", (int)controllers[i].Value);
                }
                ui.SendEnabledOnly = enabledOnly.Checked;
                ui.ManualSendOnTheEnd = onTheEnd.Checked;
                DialogResult = DialogResult.Yes;
            });
        }

        private int Get(string field)
        {
            return (int)typeof(MidiProcessorUI).GetField(field).GetValue(ui);
        }

        private void Set(string field, int value)
        {
            typeof(MidiProcessorUI).GetField(field).SetValue(ui, value);
        }

        public override void Learn(byte[] data)
        {
            kinds[learning].SelectedIndex = Math.Max(1, Math.Min(7, (data[0] >> 4) - 7));
            channels[learning].Value = (data[0] & 0x0F) + 1;
            controllers[learning].Value = Math.Min(127, (int)data[1]);
        }
    }
}
