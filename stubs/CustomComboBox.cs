// Stand-in for the maker's control library (Lanvero.Controls): only the CustomComboBox that MidiProcessor uses.
using System;
using System.Windows.Forms;

namespace Lanvero.Controls
{
    /// <summary>
    /// A combo box whose drop-down shows another control (DropDownControl) instead of its own list;
    /// the text is set by whoever reacts to that control.
    /// </summary>
    public class CustomComboBox : ComboBox
    {
        private ToolStripDropDown popup;
        private Control dropDownControl;

        public Control DropDownControl
        {
            get { return dropDownControl; }
            set
            {
                dropDownControl = value;
                popup = new ToolStripDropDown();
                popup.Items.Add(new ToolStripControlHost(value));
            }
        }

        protected override void OnDropDown(EventArgs e)
        {
            base.OnDropDown(e);
            if (popup == null)
                return;
            BeginInvoke((Action)delegate
            {
                DroppedDown = false;
                dropDownControl.Width = Width;
                popup.Show(this, 0, Height);
            });
        }
    }
}
