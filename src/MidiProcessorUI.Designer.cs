using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lanvero.Controls;

namespace MidiProcessor
{
    internal partial class MidiProcessorUI
    {
        private IContainer components;
        private MenuStrip menuStrip;
        internal ToolStripMenuItem addToolStripMenuItem;
        private ToolStripMenuItem variableToolStripMenuItem;
        private CustomComboBox comboBox1;
        private CustomComboBox comboBox2;
        private CustomComboBox customComboBox1;
        public CheckedListBox chListBox;
        private CheckedListBox outListBox;
        private CheckedListBox inListBox;
        private RadioButton offRadio;
        public RadioButton Channeliser;
        private RadioButton filterRadio;
        private CheckBox fromHostBox, toHostBox, audioThruBox, tempoManuallyBox, trayBox, startMinimizedBox;
        private NumericUpDown tempoBox;
        private ListView MapListVw;
        private Button SendBtn, SendAllBtn, button1, button23, button25;
        private Button button26, button27, button28, button29, button30, button31, button32;
        public ComboBox LinksList;
        public ComboBox GroupsList;
        private ComboBox comboBox5;
        public CheckBox ClearQueues, MidiSync, SceneCycle, SendMessages;
        private ProgressBar midiMeter, leftMeter, rightMeter;
        private Label loadLabel;
        private Panel panel6;
        private NotifyIcon notifyIcon;
        private Sanford.Multimedia.Midi.MidiInternalClock hrTimer;
        private System.Timers.Timer MidiTimer;

        private void InitializeComponent()
        {
            components = new Container();
            hrTimer = new Sanford.Multimedia.Midi.MidiInternalClock();
            MidiTimer = new System.Timers.Timer(1);
            components.Add(MidiTimer);
            notifyIcon = new NotifyIcon(components);
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = "MidiProcessor";
            notifyIcon.MouseDoubleClick += notifyIcon_MouseDoubleClick;

            menuStrip = new MenuStrip();
            addToolStripMenuItem = new ToolStripMenuItem("Add message...", null, addToolStripMenuItem_Click);
            variableToolStripMenuItem = new ToolStripMenuItem("Add variable message...", null, variableToolStripMenuItem_Click);
            menuStrip.Items.AddRange(new ToolStripItem[] { addToolStripMenuItem, variableToolStripMenuItem });
            Controls.Add(menuStrip);

            Place(new Label(), "MIDI in", 10, 34, 60);
            inListBox = new CheckedListBox { CheckOnClick = true, Height = 120 };
            comboBox2 = Place(new CustomComboBox { DropDownControl = inListBox }, "<None>", 70, 30, 170);
            inListBox.SelectedIndexChanged += comboBox2_SelectedIndexChanged;
            Place(new Label(), "MIDI out", 250, 34, 60);
            outListBox = new CheckedListBox { CheckOnClick = true, Height = 120 };
            comboBox1 = Place(new CustomComboBox { DropDownControl = outListBox }, "<None>", 310, 30, 170);
            outListBox.SelectedIndexChanged += comboBox1_SelectedIndexChanged;
            Place(new Label(), "Channels", 490, 34, 60);
            chListBox = new CheckedListBox { CheckOnClick = true, Height = 200 };
            chListBox.Items.Add("<None>");
            for (int i = 1; i <= 16; i++)
                chListBox.Items.Add(i.ToString());
            chListBox.Items.Add("Omni");
            chListBox.SetItemChecked(0, true);
            customComboBox1 = Place(new CustomComboBox { DropDownControl = chListBox }, "<None>", 550, 30, 120);
            chListBox.SelectedIndexChanged += customComboBox1_SelectedIndexChanged;

            offRadio = Place(new RadioButton { Checked = true }, "Channels off", 10, 60, 100);
            Channeliser = Place(new RadioButton(), "Channeliser", 110, 60, 100);
            filterRadio = Place(new RadioButton(), "Filter", 210, 60, 70);
            fromHostBox = Place(new CheckBox(), "From host", 290, 60, 90);
            toHostBox = Place(new CheckBox(), "To host", 380, 60, 80);
            audioThruBox = Place(new CheckBox(), "Audio thru", 460, 60, 90);
            MidiSync = Place(new CheckBox(), "MIDI sync", 550, 60, 90);
            tempoManuallyBox = Place(new CheckBox(), "Tempo", 10, 86, 70);
            tempoBox = Place(new NumericUpDown { Minimum = 20, Maximum = 300, Value = 120 }, "", 80, 86, 60);
            trayBox = Place(new CheckBox(), "Minimize to tray", 160, 86, 130);
            startMinimizedBox = Place(new CheckBox(), "Start minimized", 290, 86, 130);

            MapListVw = Place(new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false }, "", 10, 116, 520);
            MapListVw.Height = 300;
            MapListVw.Columns.Add("Message", 200);
            MapListVw.Columns.Add("Description", 300);
            MapListVw.ItemChecked += MapListVw_ItemChecked;
            MapListVw.SelectedIndexChanged += MapListVw_SelectedIndexChanged;
            MapListVw.MouseDoubleClick += MapListVw_MouseDoubleClick;
            MapListVw.DoubleClick += MapListVw_DoubleClick;

            SendBtn = Button("Send", 540, 116, SendBtn_Click);
            SendAllBtn = Button("Send all", 540, 146, SendAllBtn_Click);
            button1 = Button("Send enabled", 540, 176, button1_Click);
            button25 = Button("Variables...", 540, 216, button25_Click);
            button23 = Button("Watch variables", 540, 246, button23_Click);
            Place(new Label(), "Links", 540, 284, 130);
            LinksList = Place(new ComboBox(), "", 540, 304, 130);
            Place(new Label(), "Groups", 540, 334, 130);
            GroupsList = Place(new ComboBox(), "", 540, 354, 130);

            Place(new Label(), "Scenes", 10, 428, 50);
            comboBox5 = Place(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, "", 60, 424, 150);
            button26 = Button("New", 215, 424, button26_Click);
            button27 = Button("Edit", 290, 424, button27_Click);
            button30 = Button("Load", 365, 424, button30_Click);
            button28 = Button("Delete", 440, 424, button28_Click);
            button31 = Button("Up", 515, 424, button31_Click);
            button32 = Button("Down", 590, 424, button32_Click);
            button29 = Button("Options", 10, 454, button29_Click);
            ClearQueues = Place(new CheckBox(), "Clear queues", 90, 454, 110);
            SendMessages = Place(new CheckBox(), "Send messages", 200, 454, 120);
            SceneCycle = Place(new CheckBox(), "Scene cycle", 320, 454, 110);

            Place(new Label(), "MIDI", 10, 490, 40);
            midiMeter = Place(new ProgressBar(), "", 50, 490, 100);
            Place(new Label(), "L", 160, 490, 15);
            leftMeter = Place(new ProgressBar(), "", 175, 490, 100);
            Place(new Label(), "R", 285, 490, 15);
            rightMeter = Place(new ProgressBar(), "", 300, 490, 100);
            loadLabel = Place(new Label(), "", 410, 490, 120);
            panel6 = Place(new Panel { BackColor = Color.LightYellow }, "", 540, 484, 130);
            Label demoLabel = Place(new Label { Parent = panel6, AutoSize = true, Location = new Point(4, 6) }, "About the demo mode", 0, 0, 0);
            demoLabel.MouseClick += panel6_MouseClick;
            panel6.MouseClick += panel6_MouseClick;

            Text = "MidiProcessor";
            ClientSize = new Size(680, 520);
            MainMenuStrip = menuStrip;
            Load += MidiNoteMapperUI_Load;
            FormClosing += MidiProcessorUI_FormClosing;
            Resize += MidiProcessorUI_Resize;
        }

        private T Place<T>(T control, string text, int x, int y, int width) where T : Control
        {
            control.Text = text;
            if (control.Parent == null)
            {
                control.SetBounds(x, y, width, control.Height);
                Controls.Add(control);
            }
            return control;
        }

        private Button Button(string text, int x, int y, EventHandler click)
        {
            Button button = Place(new Button(), text, x, y, 70);
            if (x == 540)
                button.Width = 130;
            button.Click += click;
            return button;
        }
    }
}
