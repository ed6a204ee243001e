using System;
using System.Reflection;
using Jacobi.Vst.Framework;

namespace MidiProcessor
{
    /// <summary>
    /// Product name, company and version, read from the assembly's attributes (set in the project file).
    /// </summary>
    internal static class Infos
    {
        public static string ProductName()
        {
            return typeof(Infos).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
        }

        public static string Company()
        {
            return typeof(Infos).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
        }

        public static Version AssemblyVersion()
        {
            return typeof(Infos).Assembly.GetName().Version;
        }
    }

    /// <summary>
    /// The plug-in's programs: the collection the host hands to PluginPersistence.
    /// </summary>
    internal class PluginPrograms : IVstPluginPrograms
    {
        private Plugin _plugin;

        public PluginPrograms(Plugin plugin)
        {
            _plugin = plugin;
            Programs = new VstProgramCollection();
        }

        public VstProgramCollection Programs { get; private set; }
    }

    /// <summary>
    /// The plug-in has no automatable parameters.
    /// </summary>
    internal class PluginParameterFactory
    {
    }
}
