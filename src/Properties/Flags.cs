using System.Resources;

namespace LayoutIndicator.Properties
{
    /// <summary>
    /// The flag images of Properties/flags.resx, one bitmap per upper-case two-letter code.
    /// </summary>
    internal static class Flags
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get { return resourceManager ??= new ResourceManager("LayoutIndicator.Properties.flags", typeof(Flags).Assembly); }
        }
    }
}
