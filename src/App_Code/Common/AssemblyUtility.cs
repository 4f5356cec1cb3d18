/*
 * Gives the version of the assembly holding this code, read from its metadata, as dotted text.
 */
using System.Reflection;

namespace LayoutIndicator.App_Code.Common
{
    public static class AssemblyUtility
    {
        public static string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
    }
}
