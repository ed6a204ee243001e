/*
 * Tests how variables change under Variable messages and how notes read them, driving the
 * processor through the UI. Steps sends the same change repeatedly and records the variable's
 * value after each one. The other tests load messages, send them all and compare the hex bytes
 * that reach the output, or script the variables dialog from a callback that runs once it is
 * shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MidiProcessor
{
    public class VariableTests : UiTest
    {
        /// <summary>
        /// Adds v to the UI, then sends one Variable message per step, with the operation in
        /// Param1, the step amount in WaitTime and the variable's list index in Trans1.Channel[0].
        /// </summary>
        private static List<int> Steps(MidiProcessorUI ui, Var v, byte operation, int argument, int times)
        {
            ui.variables.Add(v);
            MessageItem change = new MessageItem { Type = (int)MessageTypes.Variable, Param1 = operation, WaitTime = argument };
            change.Trans1.Channel[0] = ui.variables.IndexOf(v);
            List<int> values = new List<int>();
            Jacobi.Vst.Framework.VstEventCollection queue = ui._plugin._midiProcessor.MessageEvents;
            for (int i = 0; i < times; i++)
            {
                ui.SendMessage(change);
                // Waits, under the queue's lock, until the processor has drained its events, so
                // the value read next reflects this step.
                Until(() => { lock (queue) return queue.Count == 0; });
                values.Add(v.Value);
            }
            return values;
        }

        [Fact]
        public void VariableMessagesWrapClampAndTurnAtTheBounds()
        {
            MidiProcessorUI ui = Start();
            // With bound 10, adding 3 gives 3, 6 and 9, and then 12 comes out as 1.
            Assert.Equal(new[] { 3, 6, 9, 1 }, Steps(ui, new Var { Name = "wrap", UBound = 10, Type = 1 }, 1, 3, 4));
            Assert.Equal(new[] { 4, 8, 10, 10 }, Steps(ui, new Var { Name = "clamp", UBound = 10, Type = 0 }, 1, 4, 4));
            // Ping-pong goes 4, 8, then 12 turns back off 10 to 8, and the next step moves down to
            // 4.
            Assert.Equal(new[] { 4, 8, 8, 4 }, Steps(ui, new Var { Name = "ping-pong", UBound = 10, Type = 2 }, 1, 4, 4));
            // Operation 0 replaces the starting value 2 with the argument 7.
            Assert.Equal(new[] { 7 }, Steps(ui, new Var { Name = "set", UBound = 10, Value = 2 }, 0, 7, 1));
        }

        [Fact]
        public void VelocityFromAVariablePlusTheMessagesValue()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            ui.variables.Add(new Var { Name = "velocity", UBound = 100, Value = 50 });
            AddMessage(ui, MessageTypes.Note, "Data 1", 60, "Data 2", 10, "Data 2 from variable", 1);
            ui.SendAll();
            Assert.True(Until(() => Output().Length == 1));
            // 0x3C is 60, the variable's 50 plus the message's Data 2 of 10.
            Assert.Equal("90 3C 3C", Output()[0]);
        }

        [Fact]
        public void RemovingAVariableKeepsLaterOnesAndDropsItsOwn()
        {
            MidiProcessorUI ui = Start();
            OpenOutput(ui);
            ui.variables.Add(new Var { Name = "Note", UBound = 100, Value = 5 });
            ui.variables.Add(new Var { Name = "Gone", UBound = 100 });
            ui.variables.Add(new Var { Name = "Vel", UBound = 100, Value = 50 });
            AddMessage(ui, MessageTypes.Variable, "Operation", 0, "Value", 40);
            AddMessage(ui, MessageTypes.Note, "Data 1", 60, "Data 2", 10, "Data 2 from variable", 3);
            AddMessage(ui, MessageTypes.Note, "Data 1", 62, "Data 2", 10, "Data 2 from variable", 2);
            int kept = 0;
            // The handler is registered before the dialog is opened so it can act on the dialog
            // once shown.
            WhenShown<ManageVariables>(d =>
            {
                ListBox list = (ListBox)d.Fields["Variables"];
                Button remove = d.Controls.OfType<Button>().First(b => b.Text == "Remove");
                list.SelectedIndex = 0;
                remove.PerformClick();
                kept = ui.variables.Count;
                list.SelectedIndex = 1;
                remove.PerformClick();
                d.Close();
            });
            Press(ui, "button25_Click");
            // The first Remove click must leave the count at 3.
            Assert.Equal(3, kept);
            ui.SendAll();
            Assert.True(Until(() => Output().Length == 2));
            // The first note still gets Vel's 50 plus 10, while the second, which read the removed
            // variable, sends its plain Data 2 of 10.
            Assert.Equal(new[] { "90 3C 3C", "90 3E 0A" }, Output());
        }

        [Fact]
        public void ManageVariablesAddsAndRemoves()
        {
            MidiProcessorUI ui = Start();
            WhenShown<ManageVariables>(d =>
            {
                ((TextBox)d.Fields["Name"]).Text = "level";
                ((NumericUpDown)d.Fields["Upper bound"]).Value = 10;
                d.Controls.OfType<Button>().First(b => b.Text == "Add").PerformClick();
                d.Controls.OfType<Button>().First(b => b.Text == "Add").PerformClick();
                ((ListBox)d.Fields["Variables"]).SelectedIndex = 0;
                d.Controls.OfType<Button>().First(b => b.Text == "Remove").PerformClick();
                d.Close();
            });
            new ManageVariables(ui).ShowDialog();
            // Single passes only if the two Add clicks made two entries and Remove took one of
            // them away.
            Var v = Assert.Single(ui.variables);
            Assert.Equal("level", v.Name);
            Assert.Equal(10, v.UBound);
        }
    }
}
