/*
 * Answers the host's first queries. It builds the Plugin with no form, accepts any speaker
 * arrangement, and reports Yes only for sending and receiving VST events and MIDI events and for
 * receiving time info. It claims every editor key press.
 */
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Plugin;
using Jacobi.Vst.Framework;
using Jacobi.Vst.Framework.Plugin;

namespace MidiProcessor
{
    /// <summary>
    /// Command stub that the host loads first; it builds the Plugin, which builds its own window.
    /// </summary>
    public class PluginCommandStub : StdPluginCommandStub
    {
        private Plugin p;

        protected override IVstPlugin CreatePluginInstance()
        {
            // The instance is kept in p as well as returned to the base class.
            p = new Plugin(null);
            return p;
        }

        /// <summary>
        /// Always accepts, whatever input and output layout the host proposes.
        /// </summary>
        public override bool SetSpeakerArrangement(VstSpeakerArrangement saInput, VstSpeakerArrangement saOutput)
        {
            return true;
        }

        public override VstCanDoResult CanDo(string cando)
        {
            VstPluginCanDo canDo = ParsePluginCanDo(cando);
            if (canDo == VstPluginCanDo.ReceiveVstEvents
                || canDo == VstPluginCanDo.ReceiveVstMidiEvent
                || canDo == VstPluginCanDo.SendVstMidiEvent
                || canDo == VstPluginCanDo.SendVstEvents
                || canDo == VstPluginCanDo.ReceiveVstTimeInfo)
                return VstCanDoResult.Yes;
            // Any other capability, including one that does not parse to a listed value, gets No.
            return VstCanDoResult.No;
        }

        /// <summary>
        /// Reports each key as handled without calling the base implementation. The editor's own
        /// KeyDown and KeyUp are empty.
        /// </summary>
        public override bool EditorKeyDown(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers)
        {
            return true;
        }

        public override bool EditorKeyUp(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers)
        {
            return true;
        }
    }
}
