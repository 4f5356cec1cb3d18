namespace LayoutIndicator.App_Code.Common
{
    /// <summary>
    /// How a ColorForm is made: its kind and the window behaviour it gets at creation.
    /// </summary>
    public class ColorFormCreateSettings
    {
        /// <summary>
        /// A disabled window receives no mouse or keyboard input.
        /// </summary>
        public bool isEnable = true;
        public bool isHideForAltTab;
        public bool isTransparencyForClick;
        public bool isNoGetFocus;
        public bool isOnLabelClickEvent;
        public bool isLabelForm;
        public bool isImageForm;
        public bool isMouseForm;
        public bool isCaretForm;
        public bool isTaskbarBackingForm;
        public bool isShowAfterTaskbar;
        public bool isScreenLabelForm;
        public bool isScreenFrameForm;
    }

    /// <summary>
    /// Transparency (percent) and size (pixels) that replace the pointer window's settings when a
    /// ColorForm is updated for another indicator.
    /// </summary>
    public class IndicatorFormUpdateSettings
    {
        public uint transparency;
        public uint size;
    }
}
