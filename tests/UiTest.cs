using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MidiProcessor
{
    /// <summary>
    /// Starts windows as the program does, with stand-in devices in a folder of their own, acts as
    /// a user on the dialogs they open, and closes them after the test.
    /// </summary>
    public abstract class UiTest : IDisposable
    {
        private readonly List<MidiProcessorUI> windows = new List<MidiProcessorUI>();
        protected string folder;

        /// <summary>
        /// Device files (name.in, name.out) in a new folder, named by MIDI_DEVICE_DIR.
        /// </summary>
        protected void Devices(params string[] files)
        {
            folder = Path.Combine(Path.GetTempPath(), "midi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string f in files)
                File.WriteAllText(Path.Combine(folder, f), "");
            Environment.SetEnvironmentVariable("MIDI_DEVICE_DIR", folder);
        }

        /// <summary>
        /// The standalone start: the window builds its Plugin; the Welcome notice is closed with
        /// its OK button; the handle is made as showing the window would make it.
        /// </summary>
        internal MidiProcessorUI Start()
        {
            if (folder == null)
                Devices("Keys.in", "Synth.out");
            WhenShown<Welcome>(w => w.AcceptButton.PerformClick());
            MidiProcessorUI ui = new MidiProcessorUI();
            windows.Add(ui);
            Assert.NotEqual(IntPtr.Zero, ui.Handle);
            return ui;
        }

        internal void Track(MidiProcessorUI ui)
        {
            windows.Add(ui);
        }

        /// <summary>
        /// Checks (or unchecks) item index of a drop-down list as a click does.
        /// </summary>
        internal static void Click(CheckedListBox list, int index, bool check = true)
        {
            list.SetItemChecked(index, check);
            list.SelectedIndex = index;
        }

        internal static void OpenOutput(MidiProcessorUI ui, int index = 0)
        {
            Click((CheckedListBox)ui.MidiOutList.DropDownControl, index);
        }

        internal static void OpenInput(MidiProcessorUI ui, int index = 0)
        {
            Click((CheckedListBox)ui.MidiInList.DropDownControl, index);
        }

        /// <summary>
        /// Runs act on the form of type T once it shows (from a timer of this thread, so it runs
        /// inside the dialog's own message loop).
        /// </summary>
        internal static void WhenShown<T>(Action<T> act) where T : Form
        {
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                timer.Stop();
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        /// <summary>
        /// Fills a dialog's labelled fields and presses OK.
        /// </summary>
        internal static void Accept(DialogBase dialog, params object[] labelsAndValues)
        {
            for (int i = 0; i < labelsAndValues.Length; i += 2)
            {
                Control c = dialog.Fields[(string)labelsAndValues[i]];
                object v = labelsAndValues[i + 1];
                if (c is NumericUpDown)
                    ((NumericUpDown)c).Value = Convert.ToDecimal(v);
                else if (c is CheckedListBox)
                    foreach (int k in (int[])v)
                        ((CheckedListBox)c).SetItemChecked(k, true);
                else if (c is ComboBox)
                    ((ComboBox)c).SelectedIndex = (int)v;
                else if (c is CheckBox)
                    ((CheckBox)c).Checked = (bool)v;
                else
                    c.Text = (string)v;
            }
            dialog.AcceptButton.PerformClick();
        }

        /// <summary>
        /// Adds a message through the window's menu and the Type chooser, filling its dialog.
        /// </summary>
        internal static void AddMessage(MidiProcessorUI ui, MessageTypes kind, params object[] labelsAndValues)
        {
            WhenShown<Type>(t => t.Controls.OfType<Button>().First(b => b.Text == kind.ToString()).PerformClick());
            WhenShown<MessageDialog>(d => Accept(d, labelsAndValues));
            ui.addToolStripMenuItem.PerformClick();
        }

        /// <summary>
        /// Presses one of the window's buttons by its handler's name.
        /// </summary>
        internal static void Press(MidiProcessorUI ui, string handler)
        {
            typeof(MidiProcessorUI).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(ui, new object[] { ui, EventArgs.Empty });
        }

        /// <summary>
        /// A double click on message index of the shown list, as the list view takes it: the second
        /// click flips the item's check box, then the list raises MouseDoubleClick and DoubleClick.
        /// </summary>
        internal static void DoubleClick(MidiProcessorUI ui, int index)
        {
            ui.Show();
            ListViewItem item = ui.listView.Items[index];
            System.Drawing.Rectangle bounds = item.Bounds;
            item.Selected = true;
            item.Checked = !item.Checked;
            Raise(ui.listView, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, bounds.X + 5, bounds.Y + bounds.Height / 2, 0));
            Raise(ui.listView, "OnDoubleClick", EventArgs.Empty);
        }

        private static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Pumps this thread's messages until done holds or the time is up.
        /// </summary>
        internal static bool Until(Func<bool> done, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        internal static void Pump(int milliseconds)
        {
            Until(() => false, milliseconds);
        }

        /// <summary>
        /// The messages written to an output device file, without their times.
        /// </summary>
        protected string[] Output(string device = "Synth.out")
        {
            return Lines(device).Select(l => l.Substring(l.IndexOf(' ') + 1)).ToArray();
        }

        protected string[] Lines(string device)
        {
            using (FileStream stream = new FileStream(Path.Combine(folder, device), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        protected void Input(string line, string device = "Keys.in")
        {
            using (StreamWriter writer = new StreamWriter(new FileStream(Path.Combine(folder, device), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)))
                writer.Write(line + "\n");
        }

        public void Dispose()
        {
            foreach (MidiProcessorUI ui in windows)
            {
                ui._plugin.Dispose();
                ui.Dispose();
            }
        }
    }
}
