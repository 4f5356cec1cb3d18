using System.Drawing;
using System.Xml.Serialization;

using LayoutIndicator.App_Code.Helpers;

namespace LayoutIndicator.App_Code
{
    /// <summary>
    /// The settings of one keyboard layout. LayoutSettingsStorage keeps the list of them as XML;
    /// colours go there as ARGB numbers, since XmlSerializer does not write Color.
    /// </summary>
    public class LayoutSettings
    {
        public int layoutIndex;
        public string layoutName = "";

        [XmlIgnore] public Color primaryColor = LayoutSettingsStorage.defaultColor;
        [XmlIgnore] public Color flyBackgroundColor = LayoutSettingsStorage.defaultColor;
        [XmlIgnore] public Color flyTextColor = Color.Black;

        [XmlElement(nameof(primaryColor))]
        public int primaryColorArgb { get => primaryColor.ToArgb(); set => primaryColor = Color.FromArgb(value); }

        [XmlElement(nameof(flyBackgroundColor))]
        public int flyBackgroundColorArgb { get => flyBackgroundColor.ToArgb(); set => flyBackgroundColor = Color.FromArgb(value); }

        [XmlElement(nameof(flyTextColor))]
        public int flyTextColorArgb { get => flyTextColor.ToArgb(); set => flyTextColor = Color.FromArgb(value); }

        public bool isUseAlternativeColor;
        public bool isUseAlternativeText;
        public string alternativeText = "";
        /// <summary>
        /// "" selects the flag of the layout's own language.
        /// </summary>
        public string flagCode = "";
        /// <summary>
        /// A command line run when the layout is switched to; "" runs nothing.
        /// </summary>
        public string switchCommand = "";
        /// <summary>
        /// No indicator but the tray icon shows this layout.
        /// </summary>
        public bool isNoIndicator;

        public bool isPlaySoundOnSwitch;
        public string soundSwitchFileKey = "";
        public int switchVolume = 50;
        public bool isPlaySoundOnType;
        public string soundTypeFileKey = "";
        public int typeVolume = 50;
        public bool isOffSoundAfterTime;
        public int soundOffSeconds = 30;
        public bool isOffSoundAfterType;
        public int soundOffTypeCount = 10;
        public bool isOnSoundAfterTime;
        public int soundOnSeconds = 30;

        public LayoutSettings()
        {
        }

        public LayoutSettings(int index, string layoutName)
        {
            layoutIndex = index;
            this.layoutName = layoutName;
        }
    }
}
