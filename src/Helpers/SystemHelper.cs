using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LayoutIndicator.Helpers
{
    public static class SystemHelper
    {
        /// <summary>
        /// The monitors, the primary one first.
        /// </summary>
        public static List<Screen> ScreenList()
        {
            return Screen.AllScreens.OrderBy(screen => screen.Primary ? 0 : 1).ToList();
        }
    }
}
