/*
 * Declares two delegate signatures nested in the form.
 */
namespace MidiProcessor
{
    using System.Windows.Forms;
    
    internal partial class MidiProcessorUI : Form
    {
        /// <summary>
        /// Carries only a sample count, with no buffer.
        /// </summary>
        private delegate void AudioProcessDelegate(int samplesCount);
        /// <summary>
        /// The property is named by a string and its value passed untyped as object.
        /// </summary>
        private delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object propertyValue);
    }
}
