namespace LayoutIndicator.Helpers
{
    /// <summary>
    /// Which layout an indicator shows now, so an unchanged layout is not drawn again.
    /// </summary>
    public class IndicatorState
    {
        /// <summary>
        /// -1 while nothing is shown.
        /// </summary>
        public int ShowedLayoutIndex = -1;

        public bool IsLayoutShowed(uint layoutIndex)
        {
            return ShowedLayoutIndex == (int)layoutIndex;
        }

        public void Reset()
        {
            ShowedLayoutIndex = -1;
        }
    }
}
