/*
 * Saves and restores plugin state as the host's chunk. Both directions ignore the program
 * collection and pass an ASCII-encoded BinaryReader or BinaryWriter on the host's stream to the
 * editor, which reads or writes the form's settings. Every chunk is accepted.
 */
using System.IO;
using Jacobi.Vst.Core;
using Jacobi.Vst.Framework;
using System.Text;

namespace MidiProcessor
{
    internal class PluginPersistence : IVstPluginPersistence
    {
        private Plugin _plugin;
        private Encoding _encoding = Encoding.ASCII;
        private int num;
        public PluginPersistence(Plugin plugin)
        {
            _plugin = plugin;
        }

        public bool CanLoadChunk(VstPatchChunkInfo chunkInfo)
        {
            return true;
        }

        public void ReadPrograms(Stream stream, VstProgramCollection programs)
        {
            // The reader is not disposed, because disposing a BinaryReader also closes the stream
            // it wraps, which here is the host's stream. The writer below is left undisposed for
            // the same reason.
            BinaryReader reader = new BinaryReader(stream, _encoding);
            _plugin._pluginEditor.ReadSettings(reader);
        }

        public void WritePrograms(Stream stream, VstProgramCollection programs)
        {
            BinaryWriter writer = new BinaryWriter(stream, _encoding);
            _plugin._pluginEditor.WriteSettings(writer);
        }
    }
}
