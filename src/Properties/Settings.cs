/*
 * Declares the program's user settings as typed properties over ApplicationSettingsBase. Each
 * getter and setter goes through the base indexer under the property's own name. The attribute on
 * each property gives its default as a string, which the settings system converts to the
 * property's type. One synchronized instance, Default, is shared by the whole program. Reset
 * replaces the base reset with a loop that converts each default again and assigns it, skipping
 * the names in KeptOnReset.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;

using LayoutIndicator.Common;

namespace LayoutIndicator.Properties
{
    /// <summary>
    /// User settings of the program, kept by CustomSettingsProvider in one file in the data folder.
    /// Each default lies inside the range of the control that shows it.
    /// </summary>
    [SettingsProvider(typeof(CustomSettingsProvider))]
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that each read and write through the indexer happens
        /// under a lock, which lets threads other than the UI thread use Default; the instance is
        /// created once, when the class is first used.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller gets this same object, so a value set anywhere is seen everywhere at once,
        /// even before it is saved.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The trial and registration state, which the settings export leaves out too, survives a
        /// reset; every other setting gets its default value back. Save persists the result.
        /// </summary>
        private static readonly string[] KeptOnReset = { "isRegister", "ownerMail", "isFistRun", "startDate" };

        /// <summary>
        /// Declared with new, so it hides ApplicationSettingsBase.Reset rather than overriding it:
        /// a call through a Settings reference runs this loop, while a call through a base-class
        /// reference runs the base reset, which knows nothing of KeptOnReset.
        /// </summary>
        public new void Reset()
        {
            // Properties holds one entry for every setting declared below through its attributes,
            // and the loop visits each entry once.
            foreach (SettingsProperty property in Properties)
            {
                // Array.IndexOf compares names exactly, case included, so the array entries must
                // match the property names letter for letter; renaming one of the kept properties
                // without changing the array would let Reset overwrite it.
                if (Array.IndexOf(KeptOnReset, property.Name) >= 0)
                    continue;
                // Setting SerializedValue to the default string and then reading PropertyValue
                // makes the settings system deserialize that string into the property's type. For
                // example, timerDelay's "200" becomes the uint 200, layoutColor2's "Crimson"
                // becomes that named Color, and exclusionsList's XML becomes a new empty
                // StringCollection. Assigning the result through the indexer raises the usual
                // setting change events.
                this[property.Name] = new SettingsPropertyValue(property) { SerializedValue = property.DefaultValue }.PropertyValue;
            }
        }

        /// <summary>
        /// Each setting below follows one pattern: the attribute string is the default, and the
        /// getter unboxes the stored object with a cast. The cast needs the stored value to have
        /// exactly the property's type, so a uint setting can't be read back as an int.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public uint currentLangIndex { get => (uint)this[nameof(currentLangIndex)]; set => this[nameof(currentLangIndex)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isWriteLog { get => (bool)this[nameof(isWriteLog)]; set => this[nameof(isWriteLog)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isCheckUpdateOnStart { get => (bool)this[nameof(isCheckUpdateOnStart)]; set => this[nameof(isCheckUpdateOnStart)] = value; }
        /// <summary>
        /// Of the three isCheckBy flags, only the timer one defaults to True, so after a Reset the
        /// timer flag is on and the events and key-up flags are off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isCheckByTimer { get => (bool)this[nameof(isCheckByTimer)]; set => this[nameof(isCheckByTimer)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isCheckByEvents { get => (bool)this[nameof(isCheckByEvents)]; set => this[nameof(isCheckByEvents)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isCheckByKeyUp { get => (bool)this[nameof(isCheckByKeyUp)]; set => this[nameof(isCheckByKeyUp)] = value; }
        /// <summary>
        /// timerDelay is a uint, so it can't hold a negative value; Reset restores it to 200.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("200")]
        public uint timerDelay { get => (uint)this[nameof(timerDelay)]; set => this[nameof(timerDelay)] = value; }
        /// <summary>
        /// isByState and the Caps, Num and Scroll state flags below are separate booleans that all
        /// default to False, and nothing in this class ties one of them to another.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isByState { get => (bool)this[nameof(isByState)]; set => this[nameof(isByState)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isByCapsState { get => (bool)this[nameof(isByCapsState)]; set => this[nameof(isByCapsState)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isByNumState { get => (bool)this[nameof(isByNumState)]; set => this[nameof(isByNumState)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isByScrollState { get => (bool)this[nameof(isByScrollState)]; set => this[nameof(isByScrollState)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isByTrayIndicator { get => (bool)this[nameof(isByTrayIndicator)]; set => this[nameof(isByTrayIndicator)] = value; }
        /// <summary>
        /// The default is an XML-serialized empty string array, which deserializes to an empty
        /// StringCollection, so the setting reads as a collection with no entries, never null,
        /// right after a Reset. Each Reset stores a new collection object, so a reference held from
        /// before the Reset no longer points at the setting.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection exclusionsList { get => (StringCollection)this[nameof(exclusionsList)]; set => this[nameof(exclusionsList)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isCheckPathOnExclusions { get => (bool)this[nameof(isCheckPathOnExclusions)]; set => this[nameof(isCheckPathOnExclusions)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isOffInFullScreen { get => (bool)this[nameof(isOffInFullScreen)]; set => this[nameof(isOffInFullScreen)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isHideByWin { get => (bool)this[nameof(isHideByWin)]; set => this[nameof(isHideByWin)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isHideByCtrl { get => (bool)this[nameof(isHideByCtrl)]; set => this[nameof(isHideByCtrl)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isPaintTaskbar { get => (bool)this[nameof(isPaintTaskbar)]; set => this[nameof(isPaintTaskbar)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isUseAero { get => (bool)this[nameof(isUseAero)]; set => this[nameof(isUseAero)] = value; }
        /// <summary>
        /// The transparency settings are all uint, so none can be negative; their defaults differ:
        /// 0 here, 20 for MPFlyTransparency and caretFormTransparency, and 50 for flyTrancparency.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public uint taskbarTrancparency { get => (uint)this[nameof(taskbarTrancparency)]; set => this[nameof(taskbarTrancparency)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isShowFlags { get => (bool)this[nameof(isShowFlags)]; set => this[nameof(isShowFlags)] = value; }
        /// <summary>
        /// FlagsZoom is an int, unlike the uint size and transparency settings, so it can hold
        /// negative values; its default is 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int FlagsZoom { get => (int)this[nameof(FlagsZoom)]; set => this[nameof(FlagsZoom)] = value; }
        /// <summary>
        /// Among the MP display flags, fly, label and Caps default to True, while keyboard state,
        /// Scroll and Num default to False.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isShowMPFly { get => (bool)this[nameof(isShowMPFly)]; set => this[nameof(isShowMPFly)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isShowMPLabel { get => (bool)this[nameof(isShowMPLabel)]; set => this[nameof(isShowMPLabel)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isShowMPKeyboardState { get => (bool)this[nameof(isShowMPKeyboardState)]; set => this[nameof(isShowMPKeyboardState)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isShowMPCaps { get => (bool)this[nameof(isShowMPCaps)]; set => this[nameof(isShowMPCaps)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isShowMPScroll { get => (bool)this[nameof(isShowMPScroll)]; set => this[nameof(isShowMPScroll)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isShowMPNum { get => (bool)this[nameof(isShowMPNum)]; set => this[nameof(isShowMPNum)] = value; }
        [UserScopedSetting, DefaultSettingValue("20")]
        public uint MPFlyTransparency { get => (uint)this[nameof(MPFlyTransparency)]; set => this[nameof(MPFlyTransparency)] = value; }
        /// <summary>
        /// The three size settings are uint with different defaults: MPFlySize 12, caretSize 8 and
        /// flySize 10.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("12")]
        public uint MPFlySize { get => (uint)this[nameof(MPFlySize)]; set => this[nameof(MPFlySize)] = value; }
        /// <summary>
        /// The cursor, caret and screen label offsets are int so they can hold negative values; the
        /// cursor offsets both start at 15.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("15")]
        public int cursorFormXOffset { get => (int)this[nameof(cursorFormXOffset)]; set => this[nameof(cursorFormXOffset)] = value; }
        [UserScopedSetting, DefaultSettingValue("15")]
        public int cursorFormYOffset { get => (int)this[nameof(cursorFormYOffset)]; set => this[nameof(cursorFormYOffset)] = value; }
        /// <summary>
        /// cursorAutoHideSeconds and caretAutoHideSeconds are int and both default to -1, a value a
        /// uint setting could not hold.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public int cursorAutoHideSeconds { get => (int)this[nameof(cursorAutoHideSeconds)]; set => this[nameof(cursorAutoHideSeconds)] = value; }
        /// <summary>
        /// The Font type converter parses this string into family, size in points and style; each
        /// Reset parses it again into a new Font object, which replaces the one stored before.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Segoe UI, 9.75pt, style=Bold")]
        public Font cursorLabelFont { get => (Font)this[nameof(cursorLabelFont)]; set => this[nameof(cursorLabelFont)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isShowCaretFly { get => (bool)this[nameof(isShowCaretFly)]; set => this[nameof(isShowCaretFly)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isShowCaretByDoubleClick { get => (bool)this[nameof(isShowCaretByDoubleClick)]; set => this[nameof(isShowCaretByDoubleClick)] = value; }
        [UserScopedSetting, DefaultSettingValue("20")]
        public uint caretFormTransparency { get => (uint)this[nameof(caretFormTransparency)]; set => this[nameof(caretFormTransparency)] = value; }
        [UserScopedSetting, DefaultSettingValue("8")]
        public uint caretSize { get => (uint)this[nameof(caretSize)]; set => this[nameof(caretSize)] = value; }
        [UserScopedSetting, DefaultSettingValue("2")]
        public int caretFormXOffset { get => (int)this[nameof(caretFormXOffset)]; set => this[nameof(caretFormXOffset)] = value; }
        /// <summary>
        /// This is the only negative default among the offset settings.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-12")]
        public int caretFormYOffset { get => (int)this[nameof(caretFormYOffset)]; set => this[nameof(caretFormYOffset)] = value; }
        [UserScopedSetting, DefaultSettingValue("-1")]
        public int caretAutoHideSeconds { get => (int)this[nameof(caretAutoHideSeconds)]; set => this[nameof(caretAutoHideSeconds)] = value; }
        /// <summary>
        /// Each click command string has a matching isClickCommand...Active flag for the same
        /// button; the strings default to empty and the flags to False, and this class does not
        /// make either one depend on the other.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string clickCommandLeft { get => (string)this[nameof(clickCommandLeft)]; set => this[nameof(clickCommandLeft)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string clickCommandRight { get => (string)this[nameof(clickCommandRight)]; set => this[nameof(clickCommandRight)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string clickCommandMiddle { get => (string)this[nameof(clickCommandMiddle)]; set => this[nameof(clickCommandMiddle)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isClickCommandLeftActive { get => (bool)this[nameof(isClickCommandLeftActive)]; set => this[nameof(isClickCommandLeftActive)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isClickCommandRightActive { get => (bool)this[nameof(isClickCommandRightActive)]; set => this[nameof(isClickCommandRightActive)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isClickCommandMiddleActive { get => (bool)this[nameof(isClickCommandMiddleActive)]; set => this[nameof(isClickCommandMiddleActive)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isShowFly { get => (bool)this[nameof(isShowFly)]; set => this[nameof(isShowFly)] = value; }
        /// <summary>
        /// Of the screen settings, isScreenLabel defaults to True and isScreenRect to False, while
        /// the four side flags that follow all start out True.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isScreenLabel { get => (bool)this[nameof(isScreenLabel)]; set => this[nameof(isScreenLabel)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isScreenRect { get => (bool)this[nameof(isScreenRect)]; set => this[nameof(isScreenRect)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isScreenRectTop { get => (bool)this[nameof(isScreenRectTop)]; set => this[nameof(isScreenRectTop)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isScreenRectRight { get => (bool)this[nameof(isScreenRectRight)]; set => this[nameof(isScreenRectRight)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isScreenRectBottom { get => (bool)this[nameof(isScreenRectBottom)]; set => this[nameof(isScreenRectBottom)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isScreenRectLeft { get => (bool)this[nameof(isScreenRectLeft)]; set => this[nameof(isScreenRectLeft)] = value; }
        [UserScopedSetting, DefaultSettingValue("50")]
        public uint flyTrancparency { get => (uint)this[nameof(flyTrancparency)]; set => this[nameof(flyTrancparency)] = value; }
        [UserScopedSetting, DefaultSettingValue("10")]
        public uint flySize { get => (uint)this[nameof(flySize)]; set => this[nameof(flySize)] = value; }
        [UserScopedSetting, DefaultSettingValue("Segoe UI, 48pt, style=Bold")]
        public Font screenLabelFont { get => (Font)this[nameof(screenLabelFont)]; set => this[nameof(screenLabelFont)] = value; }
        /// <summary>
        /// screenLabelXOffset and screenLabelYOffset are int and both default to 50.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public int screenLabelXOffset { get => (int)this[nameof(screenLabelXOffset)]; set => this[nameof(screenLabelXOffset)] = value; }
        [UserScopedSetting, DefaultSettingValue("50")]
        public int screenLabelYOffset { get => (int)this[nameof(screenLabelYOffset)]; set => this[nameof(screenLabelYOffset)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isChangeLabelOnCaps { get => (bool)this[nameof(isChangeLabelOnCaps)]; set => this[nameof(isChangeLabelOnCaps)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isCorsairSupport { get => (bool)this[nameof(isCorsairSupport)]; set => this[nameof(isCorsairSupport)] = value; }
        /// <summary>
        /// isResetSettings is not in KeptOnReset, so the Reset method sets it back to False along
        /// with everything else.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isResetSettings { get => (bool)this[nameof(isResetSettings)]; set => this[nameof(isResetSettings)] = value; }
        /// <summary>
        /// Unlike isRegister and ownerMail beside it, isSaveRegistrationCode is not in KeptOnReset,
        /// so Reset returns it to False.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isSaveRegistrationCode { get => (bool)this[nameof(isSaveRegistrationCode)]; set => this[nameof(isSaveRegistrationCode)] = value; }
        /// <summary>
        /// Reset keeps this value. SystemTrayMenu.refreshLocalizedStrings reads it to hide the
        /// register menu item, so once it becomes True the item disappears at the next refresh.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isRegister { get => (bool)this[nameof(isRegister)]; set => this[nameof(isRegister)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string ownerMail { get => (string)this[nameof(ownerMail)]; set => this[nameof(ownerMail)] = value; }
        /// <summary>
        /// Reset keeps this value, and it defaults to True; the name is used as it stands, so the
        /// KeptOnReset entry must be spelled the same way.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isFistRun { get => (bool)this[nameof(isFistRun)]; set => this[nameof(isFistRun)] = value; }
        /// <summary>
        /// Reset keeps this value; the default string is parsed as a DateTime with no time part, so
        /// the default is that fixed date at midnight.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime startDate { get => (DateTime)this[nameof(startDate)]; set => this[nameof(startDate)] = value; }
        /// <summary>
        /// Stored as a single string; since it is not kept, Reset sets it back to the empty
        /// default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string layoutSettingsList { get => (string)this[nameof(layoutSettingsList)]; set => this[nameof(layoutSettingsList)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isMPDifferentValues { get => (bool)this[nameof(isMPDifferentValues)]; set => this[nameof(isMPDifferentValues)] = value; }
        /// <summary>
        /// The three layout colors and the three MPFly colors have the same defaults in the same
        /// order (RoyalBlue, Crimson, ForestGreen), so until one is changed the two sets match pair
        /// by pair. The Color type converter resolves the names.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("RoyalBlue")]
        public Color layoutColor1 { get => (Color)this[nameof(layoutColor1)]; set => this[nameof(layoutColor1)] = value; }
        [UserScopedSetting, DefaultSettingValue("Crimson")]
        public Color layoutColor2 { get => (Color)this[nameof(layoutColor2)]; set => this[nameof(layoutColor2)] = value; }
        [UserScopedSetting, DefaultSettingValue("ForestGreen")]
        public Color layoutColor3 { get => (Color)this[nameof(layoutColor3)]; set => this[nameof(layoutColor3)] = value; }
        [UserScopedSetting, DefaultSettingValue("RoyalBlue")]
        public Color MPFlyColor1 { get => (Color)this[nameof(MPFlyColor1)]; set => this[nameof(MPFlyColor1)] = value; }
        [UserScopedSetting, DefaultSettingValue("Crimson")]
        public Color MPFlyColor2 { get => (Color)this[nameof(MPFlyColor2)]; set => this[nameof(MPFlyColor2)] = value; }
        [UserScopedSetting, DefaultSettingValue("ForestGreen")]
        public Color MPFlyColor3 { get => (Color)this[nameof(MPFlyColor3)]; set => this[nameof(MPFlyColor3)] = value; }
        /// <summary>
        /// All three MP label colors default to White, unlike the fly colors, which default to
        /// three different colors.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("White")]
        public Color MPLabelColor1 { get => (Color)this[nameof(MPLabelColor1)]; set => this[nameof(MPLabelColor1)] = value; }
        [UserScopedSetting, DefaultSettingValue("White")]
        public Color MPLabelColor2 { get => (Color)this[nameof(MPLabelColor2)]; set => this[nameof(MPLabelColor2)] = value; }
        [UserScopedSetting, DefaultSettingValue("White")]
        public Color MPLabelColor3 { get => (Color)this[nameof(MPLabelColor3)]; set => this[nameof(MPLabelColor3)] = value; }
        /// <summary>
        /// The three label texts default to empty strings, as do the flag codes and commands below.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string MPLabelText1 { get => (string)this[nameof(MPLabelText1)]; set => this[nameof(MPLabelText1)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string MPLabelText2 { get => (string)this[nameof(MPLabelText2)]; set => this[nameof(MPLabelText2)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string MPLabelText3 { get => (string)this[nameof(MPLabelText3)]; set => this[nameof(MPLabelText3)] = value; }
        /// <summary>
        /// flagCode1 to flagCode3 are plain strings, and nothing in this class checks their form or
        /// case.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string flagCode1 { get => (string)this[nameof(flagCode1)]; set => this[nameof(flagCode1)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string flagCode2 { get => (string)this[nameof(flagCode2)]; set => this[nameof(flagCode2)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string flagCode3 { get => (string)this[nameof(flagCode3)]; set => this[nameof(flagCode3)] = value; }
        /// <summary>
        /// command0 to command2 are numbered from 0, while the color, label text and flag code
        /// triples are numbered from 1, so any code that pairs them has to allow for that
        /// difference.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string command0 { get => (string)this[nameof(command0)]; set => this[nameof(command0)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string command1 { get => (string)this[nameof(command1)]; set => this[nameof(command1)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string command2 { get => (string)this[nameof(command2)]; set => this[nameof(command2)] = value; }
    }
}
