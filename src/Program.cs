/*
 * Entry point for running the form as a standalone program. It registers an assembly resolver that
 * loads dependent DLLs embedded as resources and caches them by resource name. It then runs
 * MidiProcessorUI on an STA thread.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace MidiProcessor
{
    internal static class Program
    {
        /// <summary>
        /// Keys compare case-insensitively, so resource names that differ only in case share one
        /// entry.
        /// </summary>
        static readonly Dictionary<string, Assembly> _assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        [STAThread]
        static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args) {
                // Only the short assembly name is used. A request for NAudio with any version and
                // culture maps to the product name followed by ".Resources.NAudio.dll".
                string resourceName = Infos.ProductName() + ".Resources." + new AssemblyName(args.Name).Name + ".dll";

                // An assembly loaded before is handed out again, so its types exist only once.
                Assembly loaded;
                if (_assemblies.TryGetValue(resourceName, out loaded))
                {
                    return loaded;
                }

                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                  
                    // A missing resource returns null, so the runtime reports the load failure as
                    // it normally would.
                    if (input == null)
                    {
                        return null;
                    }


                    // The buffer is sized to the whole resource.
                    byte[] rawAssembly = new byte[input.Length];


                    input.Read(rawAssembly, 0, rawAssembly.Length);
                    Assembly a = Assembly.Load(rawAssembly);


                    // Cached after loading, so a later request for the same name returns this
                    // Assembly and does not load the bytes again.
                    _assemblies[resourceName] = a;
                    return a;
                }
            };

            // The resolver is registered first so that it is in place before the form's
            // dependencies are needed.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MidiProcessorUI());
        }
    }
}
