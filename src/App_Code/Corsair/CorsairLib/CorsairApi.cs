using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace App_Code.Corsair.CorsairLib
{
    /// <summary>
    /// P/Invoke declarations and marshalled types for the iCUE SDK. Field order and field types
    /// must match the native layouts, because these types are copied with Marshal and through
    /// pointer casts.
    /// </summary>
    internal static class CorsairApi
    {
        /// <summary>
        /// CORSAIR string size constants
        /// </summary>
        internal const Int32 CORSAIR_STRING_SIZE_S = 64;
        /// <summary>
        /// Used as SizeConst for the ByValTStr fields. Each string occupies a fixed 128-character
        /// inline buffer, and longer text is cut to fit.
        /// </summary>
        internal const Int32 CORSAIR_STRING_SIZE_M = 128;

        /// <summary>
        /// The priority constants
        /// </summary>
        internal const Int32 CORSAIR_LAYER_PRIORITY_MAX = 255;

        /// <summary>
        /// maximum device and device LED count
        /// </summary>
        internal const Int32 CORSAIR_DEVICE_COUNT_MAX = 64;
        /// <summary>
        /// Both limits set the size of the buffers allocated by CorsairKeyboard and are passed to
        /// the SDK as sizeMax.
        /// </summary>
        internal const Int32 CORSAIR_DEVICE_LEDCOUNT_MAX = 512;

        /// <summary>
        /// No CallingConvention or CharSet is given, so the DllImport defaults apply: Winapi and
        /// ANSI strings. The DLL is found by file name alone, so it must be on the native search
        /// path before the first call.
        /// </summary>
        [DllImport("iCUESDK.x64_2019.dll", EntryPoint = "CorsairGetDevices")]
        public static extern CorsairError CorsairGetDevices(CorsairDeviceFilter filter,
                                                                             Int32 sizeMax,
                                                                             IntPtr devices,
                                                                             ref Int32 size);

        [DllImport("iCUESDK.x64_2019.dll", EntryPoint = "CorsairConnect")]
        public static extern CorsairError CorsairConnect(CorsairSessionStateChangedHandler onStateChanged, IntPtr context);

        [DllImport("iCUESDK.x64_2019.dll", EntryPoint = "CorsairDisconnect")]
        public static extern CorsairError CorsairDisconnect();

        /// <summary>
        /// deviceId is the id read from CorsairDeviceInfo, marshalled as an ANSI null-terminated
        /// string.
        /// </summary>
        [DllImport("iCUESDK.x64_2019.dll", EntryPoint = "CorsairGetLedPositions")]
        public static extern CorsairError CorsairGetLedPositions(String deviceId,
                                                                 Int32 sizeMax,
                                                                 IntPtr ledPositions,
                                                                 ref Int32 size);


        /// <summary>
        /// ledColors must point to size consecutive 8-byte CorsairLedColor entries, pinned for the
        /// duration of the call.
        /// </summary>
        [DllImport("iCUESDK.x64_2019.dll", EntryPoint = "CorsairSetLedColors")]
        public static extern unsafe CorsairError CorsairSetLedColors(String deviceId,
                                                                     Int32 size,
                                                                     IntPtr ledColors);

        /// <summary>
        /// Extracts the embedded copy of the SDK DLL into the data folder. An existing file is left
        /// in place even if it differs from the embedded one.
        /// </summary>
        internal static void CopyDllToDataDir()
        {
            string dllName = "iCUESDK.x64_2019.dll";
            // Manifest resource names are the project's default namespace plus the file name, so
            // renaming or moving the resource breaks this lookup.
            string resourcePath = $"LayoutIndicator.{dllName}";
            string dllPath = Path.Combine(LayoutIndicator.App_Code.Helpers.FileHelper.dataPath, dllName);

            if (File.Exists(dllPath))
                return;

            // GetManifestResourceStream returns null when no resource has this name. CopyTo then
            // throws.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            using (FileStream output = new FileStream(dllPath, FileMode.Create))
            {
                stream.CopyTo(output);
            }
        }

        #region CorsairLedPosition structure
        /// <summary>
        /// Declared as a class, so PtrToStructure creates one object per entry. The uint id is
        /// followed by 4 padding bytes before the first double, giving 4 + 4 + 8 + 8 = 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal sealed class CorsairLedPosition
        {
            /// <summary>
            /// The CorsairLedId
            /// </summary>
            internal UInt32 id;

            /// <summary>
            /// LEDs position on the device in mm
            /// </summary>
            internal Double cx;
            /// <summary>
            /// SetColor reads only id. The coordinates are copied but not used.
            /// </summary>
            internal Double cy;
        }
        #endregion

        #region CorsairDeviceFilter structure
        /// <summary>
        /// Because this is a class, it is passed to CorsairGetDevices as a pointer to a struct
        /// holding one uint. Turning it into a struct would pass the value itself instead.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal sealed class CorsairDeviceFilter
        {
            /// <summary>
            /// Device type filter mask. Only devices of listed types will be provided by the SDK
            /// </summary>
            internal CorsairDeviceType deviceTypeMask;

            /// <summary>
            /// CorsairDeviceFilter strucutre constructor
            /// </summary>
            /// <param name="filter">Device type filter</param>
            public CorsairDeviceFilter(CorsairDeviceType filter)
            {
                this.deviceTypeMask = filter;
            }
        }
        #endregion

        #region CorsairDeviceInfo structure
        /// <summary>
        /// With the default ANSI charset, each ByValTStr takes 128 bytes: 4 + 3 * 128 + 4 + 4 = 396
        /// bytes per device. CorsairKeyboard steps the native array by exactly this size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public sealed class CorsairDeviceInfo
        {
            /// <summary>
            /// The device type
            /// </summary>
            internal CorsairDeviceType type;

            /// <summary>
            /// The device ID string
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CORSAIR_STRING_SIZE_M)]
            internal String id;

            /// <summary>
            /// The device serial
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CORSAIR_STRING_SIZE_M)]
            internal String serial;

            /// <summary>
            /// The device model
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CORSAIR_STRING_SIZE_M)]
            internal String model;
            
            /// <summary>
            /// The physical LED count of the device (0 if not applicable)
            /// </summary>
            internal Int32 ledCount;

            /// <summary>
            /// The channel count of the device (0 if not applicable)
            /// </summary>
            internal Int32 channelCount;
        }
        #endregion

        #region CorsairLedId structure
        /// <summary>
        /// Packs the group into the upper 16 bits and the index into the lower 16. For example,
        /// group KeyboardGKeys (1) with index 3 gives 0x00010003. Group is 0x00010003 &gt;&gt; 16 =
        /// 1, and Index is 0x00010003 &amp; 0xFFFF = 3.
        /// </summary>
        public readonly struct CorsairLedId : IComparable<CorsairLedId>, IEquatable<CorsairLedId>
        {
            public readonly UInt32 Id;

            public CorsairLedGroup Group => (CorsairLedGroup)(Id >> 16);

            public UInt32 Index => Id & 0xFFFF;

            public CorsairLedId(UInt32 id)
            {
                this.Id = id;
            }

            public CorsairLedId(CorsairLedGroup group, CorsairLedIdKeyboard id)
                : this(group, (Int32)id)
            { }

            public CorsairLedId(CorsairLedGroup group, Int32 index)
            {
                // index is not masked. Group and Index round-trip only for indexes 0 to 0xFFFF; a
                // larger or negative value spills into the group bits.
                this.Id = (UInt32)group << 16 | (UInt32)index;
            }

            /// <summary>
            /// Compares this instance with a specified object and indicates
            /// whether this instance precedes, follows, or appears in the
            /// same position in the sort order as the specified value.
            /// </summary>
            /// <param name="other">An instance to compare with.</param>
            /// <returns>A signed number indicating the relative order of this instance and other.</returns>
            public Int32 CompareTo(CorsairLedId other)
            {
                // Comparing raw values orders LEDs by group first, then by index within the group.
                return Id.CompareTo(other.Id);
            }

            /// <summary>
            /// Returns a value indicating whether the value of this instance is equal to the value of the specified CorsairLedId.
            /// </summary>
            /// <param name="other">An object to compare to this instance.</param>
            /// <returns>true if other has the same value as this instance; otherwise, false.</returns>
            public Boolean Equals(CorsairLedId other)
            {
                return this.Id == other.Id;
            }

            /// <summary>
            /// Returns a value indicating whether the specified System.Object is equal to
            /// the current System.Object.
            /// </summary>
            /// <param name="obj">Object to make the comparison with.</param>
            /// <returns>Returns a value indicating whether the specified System.Object is equal to
            /// the current System.Object.</returns>
            public override Boolean Equals(Object obj)
            {
                // A boxed CorsairLedId with the same Id is equal. Any other type, and null,
                // compare unequal.
                if (obj is CorsairLedId) return this.Equals((CorsairLedId)obj);

                return false;
            }

            /// <summary>
            /// Returns the hash code of this instance.
            /// </summary>
            /// <returns>Hash code.</returns>
            public override Int32 GetHashCode()
            {
                // Hashes the same uint that Equals compares, so equal ids hash alike.
                return this.Id.GetHashCode();
            }

            /// <summary>
            /// Compares two instances of <see cref="CorsairLedId" /> and
            /// checks if both instances are equal.
            /// </summary>
            /// <param name="left">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <param name="right">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <returns>True if instances are equal, false otherwise</returns>
            public static Boolean operator ==(CorsairLedId left, CorsairLedId right)
            {
                return left.Id == right.Id;
            }

            /// <summary>
            /// Compares two instances of <see cref="CorsairLedId" /> and
            /// checks if both instances are not equal.
            /// </summary>
            /// <param name="left">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <param name="right">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <returns>True if instances are not equal, false otherwise</returns>
            public static Boolean operator !=(CorsairLedId left, CorsairLedId right)
            {
                return !(left == right);
            }

            /// <summary>
            /// Compares two instances of <see cref="CorsairLedId" /> and
            /// checks if left value is less than the second.
            /// </summary>
            /// <param name="left">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <param name="right">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <returns>True the left value is less than the second, false otherwise</returns>
            public static Boolean operator <(CorsairLedId left, CorsairLedId right)
            {
                return left.Id < right.Id;
            }

            /// <summary>
            /// Compares the specified instances of <see cref="CorsairLedId" /> and
            /// checks if left value is less than or equal than the second.
            /// </summary>
            /// <param name="left">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <param name="right">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <returns>True the left value is less than or equal than the second, false otherwise</returns>
            public static Boolean operator <=(CorsairLedId left, CorsairLedId right)
            {
                return left.Id <= right.Id;
            }

            /// <summary>
            /// Compares the specified instances of <see cref="CorsairLedId" /> and
            /// checks if left value is greater than the second.
            /// </summary>
            /// <param name="left">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <param name="right">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <returns>True the left value is greater than the second, false otherwise</returns>
            public static Boolean operator >(CorsairLedId left, CorsairLedId right)
            {
                return left.Id > right.Id;
            }

            /// <summary>
            /// Compares the specified instances of <see cref="CorsairLedId" /> and
            /// checks if left value is greater than or equal than the second.
            /// </summary>
            /// <param name="left">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <param name="right">An instance of <see cref="CorsairLedId" /> to compare</param>
            /// <returns>True the left value is greater than or equal than the second, false otherwise</returns>
            public static Boolean operator >=(CorsairLedId left, CorsairLedId right)
            {
                return left.Id >= right.Id;
            }
        }
        #endregion

        /// <summary>
        /// Sequential layout: the 4-byte id, then r, g, b, a, 8 bytes per LED with no padding. A
        /// keyboard with 100 LEDs sends 800 bytes. SetColor passes the pinned array's address, so
        /// the field order must not change.
        /// </summary>
        internal struct CorsairLedColor
        {
            /// <summary>
            /// Holds a single uint, so this field is exactly the 4-byte native id.
            /// </summary>
            internal CorsairLedId ledId;////uint

            internal Byte r;
            internal Byte g;
            internal Byte b;
            internal Byte a; 

            public CorsairLedColor(CorsairLedId ledId, Byte r, Byte g, Byte b, Byte a)
            {
                this.ledId = ledId;
                this.r = r;
                this.g = g;
                this.b = b;
                this.a = a;
            }
        }

        /// <summary>
        /// One bit per type, so several types can be OR-ed into CorsairDeviceFilter.deviceTypeMask.
        /// CDT_All sets all 32 bits.
        /// </summary>
        public enum CorsairDeviceType : uint
        {
            CDT_Unknown = 0x00000000,
            CDT_Keyboard = 0x00000001,
            CDT_Mouse = 0x00000002,
            CDT_Mousemat = 0x00000004,
            CDT_Headset = 0x00000008,
            CDT_HeadsetStand = 0x00000010,
            CDT_FanLedController = 0x00000020,
            CDT_LedController = 0x00000040,
            CDT_MemoryModule = 0x00000080,
            CDT_Cooler = 0x00000100,
            CDT_Motherboard = 0x00000200,
            CDT_GraphicsCard = 0x00000400,
            CDT_Touchbar = 0x00000800,
            CDT_GameController = 0x00001000,
            CDT_All = 0xFFFFFFFF
        }

        /// <summary>
        /// Callers compare only against Success (0) and treat every other value as failure.
        /// </summary>
        public enum CorsairError
        {
            Success = 0, ///<Success.
            NotConnected = 1, ///<No CUE connection.
            NoControl = 2, ///<Server rejects access due to client errors.
            IncompatibleProtocol = 3, ///<Incompatible protocol.
            InvalidArguments = 4, ///<Server reports protocol error for sent command.
            InvalidOperation = 5, ///<Invalid operation.
            DeviceNotFound = 6, //<Device is not found
            NotAllowed = 7, //<Server does not allow specified control mode
        }

        /// <summary>
        /// Enumerator containing groups of LEDs
        /// </summary>
        public enum CorsairLedGroup
        {
            /// <summary>
            /// These values occupy the upper 16 bits of CorsairLedId.
            /// </summary>
            Keyboard = 0x00,
            KeyboardGKeys = 0x01,
            KeyboardEdge = 0x02,
            KeyboardOem = 0x03,
            Mouse = 0x04,
            Mousemat = 0x05,
            Headset = 0x06,
            HeadsetStand = 0x07,
            MemoryModule = 0x08,
            Motherboard = 0x09,
            GraphicsCard = 0x0A,
            DIY_Channel1 = 0x0B,
            DIY_Channel2 = 0x0C,
            DIY_Channel3 = 0x0D,
            Touchbar = 0x0E,
            GameController = 0x0F,
        }

        /// <summary>
        /// These values fill the lower 16 bits of a CorsairLedId in the Keyboard group. Invalid (0)
        /// names no key.
        /// </summary>
        public enum CorsairLedIdKeyboard
        {
            /// Invalid key
            Invalid = 0x00,
            /// The 'Escape' key
            Escape = 0x01,
            /// The 'F1' key
            F1 = 0x02,
            /// The 'F2' key
            F2 = 0x03,
            /// The 'F3' key
            F3 = 0x04,
            /// The 'F4' key
            F4 = 0x05,
            /// The 'F5' key
            F5 = 0x06,
            /// The 'F6' key
            F6 = 0x07,
            /// The 'F7' key
            F7 = 0x08,
            /// The 'F8' key
            F8 = 0x09,
            /// The 'F9' key
            F9 = 0x0A,
            /// The 'F10' key
            F10 = 0x0B,
            /// The 'F11' key
            F11 = 0x0C,
            /// The 'F12' key
            F12 = 0x0D,
            /// The '`' key
            GraveAccentAndTilde = 0x0E,
            /// The '1' key
            One = 0x0F,
            /// The '2' key
            Two = 0x10,
            /// The '3' key
            Three = 0x11,
            /// The '4' key
            Four = 0x12,
            /// The '5' key
            Five = 0x13,
            /// The '6' key
            Six = 0x14,
            /// The '7' key
            Seven = 0x15,
            /// The '8' key
            Eight = 0x16,
            /// The '9' key
            Nine = 0x17,
            /// The '0' key
            Zero = 0x18,
            /// The '-' key
            MinusAndUnderscore = 0x19,
            /// The '=' key
            EqualsAndPlus = 0x1A,
            /// The 'Backspace' key
            Backspace = 0x1B,
            /// The 'Tab' key
            Tab = 0x1C,
            /// The 'Q' key
            Q = 0x1D,
            /// The 'W' key
            W = 0x1E,
            /// The 'E' key
            E = 0x1F,
            /// The 'R' key
            R = 0x20,
            /// The 'T' key
            T = 0x21,
            /// The 'Y' key
            Y = 0x22,
            /// The 'U' key
            U = 0x23,
            /// The 'I' key
            I = 0x24,
            /// The 'O' key
            O = 0x25,
            /// The 'P' key
            P = 0x26,
            /// The '[' key
            BracketLeft = 0x27,
            /// The ']' key
            BracketRight = 0x28,
            /// The 'Caps Lock' key
            CapsLock = 0x29,
            /// The 'A' key
            A = 0x2A,
            /// The 'S' key
            S = 0x2B,
            /// The 'D' key
            D = 0x2C,
            /// The 'F' key
            F = 0x2D,
            /// The 'G' key
            G = 0x2E,
            /// The 'H' key
            H = 0x2F,
            /// The 'J' key
            J = 0x30,
            /// The 'K' key
            K = 0x31,
            /// The 'L' key
            L = 0x32,
            /// The ';' key
            SemicolonAndColon = 0x33,
            /// The '\'' key
            ApostropheAndDoubleQuote = 0x34,
            /// The '\' key
            Backslash = 0x35,
            /// The 'Enter' key
            Enter = 0x36,
            /// The 'Left Shift' key
            LeftShift = 0x37,
            /// The non-US '\' key
            NonUsBackslash = 0x38,
            /// The 'Z' key
            Z = 0x39,
            /// The 'X' key
            X = 0x3A,
            /// The 'C' key
            C = 0x3B,
            /// The 'V' key
            V = 0x3C,
            /// The 'B' key
            B = 0x3D,
            /// The 'N' key
            N = 0x3E,
            /// The 'M' key
            M = 0x3F,
            /// The ',' key
            CommaAndLessThan = 0x40,
            /// The '.' key
            PeriodAndBiggerThan = 0x41,
            /// The '/' key
            SlashAndQuestionMark = 0x42,
            /// The 'Right Shift' key
            RightShift = 0x43,
            /// The 'Left Ctrl' key
            LeftCtrl = 0x44,
            /// The 'Left Gui' key
            LeftGui = 0x45,
            /// The 'Left Alt' key
            LeftAlt = 0x46,
            /// The 'Space' key
            Space = 0x47,
            /// The 'Right Alt' key
            RightAlt = 0x48,
            /// The 'Right Gui' key
            RightGui = 0x49,
            /// The 'Application' key
            Application = 0x4A,
            /// The 'Right Ctrl' key
            RightCtrl = 0x4B,
            /// The 'Led Programming' key
            LedProgramming = 0x4C,
            /// The 'Language 1' key
            Lang1 = 0x4D,
            /// The 'Language 2' key
            Lang2 = 0x4E,
            /// The 'International 1' key
            International1 = 0x4F,  
            /// The 'International 2' key
            International2 = 0x50,
            /// The 'International 3' key
            International3 = 0x51,  
            /// The 'International 4' key
            International4 = 0x52,
            /// The 'International 5' key
            International5 = 0x53,  
            /// The 'Print Screen' key
            PrintScreen = 0x54,
            /// The 'Scroll Lock' key
            ScrollLock = 0x55,
            /// The 'Pause' key
            PauseBreak = 0x56,
            /// The 'Insert' key
            Insert = 0x57,
            /// The 'Home' key
            Home = 0x58,
            /// The 'Page Up' key
            PageUp = 0x59,
            /// The 'Delete' key
            Delete = 0x5A,
            /// The 'End' key
            End = 0x5B,
            /// The 'Page Down' key
            PageDown = 0x5C,
            /// The 'Up Arrow' key
            UpArrow = 0x5D,
            /// The 'Left Arrow' key
            LeftArrow = 0x5E,
            /// The 'Down Arrow' key
            DownArrow = 0x5F,
            /// The 'Right Arrow' key
            RightArrow = 0x60,
            /// The non-US '#' and '~' key
            NonUsTilde = 0x61,
            /// The 'Brightness' key
            Brightness = 0x62,
            /// The 'WinLock' key
            WinLock = 0x63,
            /// The 'Mute' key
            Mute = 0x64,
            /// The 'Stop' key
            Stop = 0x65,
            /// The 'Previous track' key.
            ScanPreviousTrack = 0x66,
            /// The 'Play / Pause' key
            PlayPause = 0x67,
            /// The 'Next track' key.
            ScanNextTrack = 0x68,
            /// The 'Num Lock' key
            NumLock = 0x69,
            /// The 'Num /' key
            KeypadSlash = 0x6A,
            /// The 'Num *' key
            KeypadAsterisk = 0x6B,
            /// The 'Num -' key
            KeypadMinus = 0x6C,
            /// The 'Num 7 / Home' key
            Keypad7 = 0x6D,
            /// The 'Num 8 / Up' key
            Keypad8 = 0x6E,
            /// The 'Num 9 / Page Up' key
            Keypad9 = 0x6F,
            /// The 'Num +' key
            KeypadPlus = 0x70,
            /// The 'Num 4 / Left' key
            Keypad4 = 0x71,
            /// The 'Num 5' key
            Keypad5 = 0x72,
            /// The 'Num 6 / Right' key
            Keypad6 = 0x73,
            /// The 'Num 1 / End' key
            Keypad1 = 0x74,
            /// The 'Num 2 / Down' key
            Keypad2 = 0x75,
            /// The 'Num 3 / Page Down' key
            Keypad3 = 0x76,
            /// The 'Num ,' key
            KeypadComma = 0x77,
            /// The 'Num Enter' key
            KeypadEnter = 0x78,
            /// The 'Num 0 / Ins' key
            Keypad0 = 0x79,
            /// The 'Num . / Delete' key
            KeypadPeriodAndDelete = 0x7A,
            /// The 'Reserved 1' key.Mapped to 'Volume Up on new keyboards.
            VolumeUp = 0x7B,
            /// The 'Reserved 2' key.Mapped to 'Volume Down on new keyboards.
            VolumeDown = 0x7C,
            /// The '(G-Key) M-Disable on K90' key
            MR = 0x7D,
            /// The '(G-Key) M1' key
            M1 = 0x7E,
            /// The '(G-Key) M2' key
            M2 = 0x7F,
            /// The '(G-Key) M3' key
            M3 = 0x80,
            /// The Corsair 'Fn' key
            Fn = 0x81,
        }

        /// <summary>
        /// Three CorsairVersion values of 12 bytes each, 36 bytes in total. The fields are never
        /// read; they give CorsairSessionStateChanged its native size.
        /// </summary>
        public struct CorsairSessionDetails
        {
            private CorsairVersion clientVersion;
            private CorsairVersion serverVersion;
            private CorsairVersion serverHostVersion;
        }

        /// <summary>
        /// The values are the SDK's own numbers. The zero value, CSS_Invalid, is what
        /// CorsairKeyboard.state holds before any callback.
        /// </summary>
        public enum CorsairSessionState
        {
            CSS_Invalid = 0x00000000,
            CSS_Closed = 0x00000001,
            CSS_Connecting = 0x00000002,
            CSS_Timeout = 0x00000003,
            CSS_ConnectionRefused = 0x00000004,
            CSS_ConnectionLost = 0x00000005,
            CSS_Connected = 0x00000006
        }

        /// <summary>
        /// Received by ref in the callback. The 4-byte state precedes 36 bytes of details, 40 bytes
        /// in total.
        /// </summary>
        public struct CorsairSessionStateChanged
        {
            public CorsairSessionState state;
            public CorsairSessionDetails details;
        }

        /// <summary>
        /// The function pointer made from this delegate uses cdecl, unlike the DllImports above.
        /// The parameter list must match the SDK's callback signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CorsairSessionStateChangedHandler(IntPtr context, ref CorsairSessionStateChanged eventData);

        public struct CorsairVersion
        {
            private Int32 major;
            private Int32 minor;
            private Int32 patch;
        }

    }
}
