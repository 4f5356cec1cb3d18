/*
 * A borderless, non-activating overlay window that, depending on the ColorFormCreateSettings
 * passed in, shows a coloured box, a text label or a flag image near the mouse pointer or caret,
 * or acts as a screen-label shape, a hollow screen frame or a window parked behind the taskbar.
 * The constructor reads the settings once, forces handle creation and strips caption and sizing
 * styles. It then either reparents the window under the desktop view (taskbar backing) or makes it
 * topmost. OnHandleCreated and Load reapply extended styles and capture exclusion because both
 * belong to the native handle. Update is the per-layout entry point: it moves to the UI thread,
 * takes _locker, and either sizes the form to its label or prepares a cached flag bitmap and clips
 * the form region to it; OnPaint then draws what the current mode needs. The region helpers own
 * the form's Region and dispose the replaced one after each swap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using LayoutIndicator.App_Code.Common;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Common;

namespace LayoutIndicator.Forms
{
    /// <summary>
    /// Public fields are state that callers set or read. The private diagnostic fields are filled
    /// by Update, OnPaint, OnHandleCreated and ApplyCaptureExclusion, and are reported by
    /// GetFlagDiagnostics.
    /// </summary>
    public class ColorForm : Form
    {
        /// <summary>
        /// Флаг того, что форма инициализирована и её контролы загружены
        /// </summary>
        public bool IsLoaded = false;
        /// <summary>
        /// Если форма показывается под оверлеем Screen-Label
        /// </summary>
        public bool IsScreenLabel = false;
        public String FormName = "ColorForm";
        /// <summary>
        /// ScreenLabelText is the text wanted on screen. CurrentScreenLabelText and
        /// CurrentScreenLabelFont are the cache keys that getScreenLabelShape compares against to
        /// decide whether CurrentScreenLabelPath must be rebuilt.
        /// </summary>
        public String ScreenLabelText = "";
        public String CurrentScreenLabelText = "";
        public Font CurrentScreenLabelFont = null;
        /// <summary>
        /// Reset and refilled in place rather than replaced, and handed out directly by
        /// getScreenLabelShape, so every caller sees the same instance; GetScreenLabelBounds
        /// measures a clone of it instead.
        /// </summary>
        public GraphicsPath CurrentScreenLabelPath = new GraphicsPath();
        /// <summary>
        /// Shared by all instances; near/near alignment makes the path text start exactly at
        /// zeroPoint instead of being centred on it.
        /// </summary>
        public static StringFormat labelFormat = new StringFormat()
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near
        };
        /// <summary>
        /// Fill colour for the screen-label glyph path in OnPaint; the LimeGreen background around
        /// it is keyed out as transparent.
        /// </summary>
        public Color LabelColor = Color.Black;
        public static Point zeroPoint = new Point(0, 0);
        /// <summary>
        /// Если форма показывается под оверлеем Screen-Frame
        /// </summary>
        public bool IsScreenFrame = false;
        /// <summary>
        /// Stays 0 until SetFrameThickness is called; UpdateFrameRegion treats 0 as a thickness of
        /// 1.
        /// </summary>
        private int _frameThickness = 0;
        /// <summary>
        /// Rectangle last passed to SetWindowPos by PlaceBehindTaskbar. It stays null until the
        /// first placement, which makes IsPlacedBehindTaskbar return false.
        /// </summary>
        private Rectangle? _lastTaskbarBounds = null;
        public ColorFormCreateSettings settings = null;
        /// <summary>
        /// Prepared flag bitmap drawn unscaled by OnPaint. Update replaces it only when the flag
        /// hash or zoom changes, or when no ready picture exists.
        /// </summary>
        private Image _flagImage = null;
        private DateTime? _lastFlagUpdate = null;
        private DateTime? _lastFlagPaint = null;
        private long _flagPaintCount = 0;
        private string _paintedFlagHash = null;
        private uint _requestedLayoutIndex = 0;
        private int _handleCreatedCount = 0;
        /// <summary>
        /// Size the current clip Region was built for; lets ClipFormToImageSize skip rebuilding the
        /// same rectangle. ResetFormClip returns it to Empty.
        /// </summary>
        private Size _flagClipSize = Size.Empty;
        private string _flagResolution = "not requested";
        private string _lastFlagError = "none";
        /// <summary>
        /// Text result of the last SetWindowDisplayAffinity attempt, shown in the diagnostics
        /// report.
        /// </summary>
        private string _captureExclusion = "not attempted";

        /// <summary>
        /// Win32 GetWindowLong/SetWindowLong indices for the style and extended-style words.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int WS_CAPTION = 0x00C00000;
        private const int WS_THICKFRAME = 0x00040000;
        /// <summary>
        /// Declared as long because 0x80000000 is outside the int range.
        /// </summary>
        private const long WS_POPUP = 0x80000000L;
        private const long WS_VISIBLE = 0x10000000L;
        private const long WS_CLIPSIBLINGS = 0x04000000L;
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// SetWindowPos flags: keep size, keep position, do not activate, show the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Display affinity value that asks Windows to leave this window out of screen captures.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        /// <summary>
        /// Если ни один из вариантов отображения не выставлен, то будет отображена Label (значение по умолчанию)
        /// </summary>
        public enum ShowModeEnum : uint 
        {
            /// <summary>
            /// Zero is the default, so any unset value means label mode.
            /// </summary>
            Label = 0,
            Picture
        };
        /// <summary>
        /// Null for forms created without isLabelForm or isImageForm, because only those
        /// constructor branches add the label.
        /// </summary>
        private MainForm.MyLabel _flyLabel = null;
        private const string FlyLabelName = "flyLabel";
        /// <summary>
        /// Lets Show() display the overlay without taking focus from the window the user is typing
        /// in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// Read by WinForms when the native window is created. settings can still be null at that
        /// point, and then the base parameters are returned untouched.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var createParams = base.CreateParams;

                if (this.settings != null)
                {
                    // Backing mode means isTaskbarBackingForm or isShowAfterTaskbar; such windows
                    // must stay in the normal band so they can sit beneath the taskbar.
                    bool isTaskbarBackingMode = IsTaskbarBackingMode(this.settings);

                    if (this.settings.isHideForAltTab)
                    {
                        // A tool window is left out of the Alt+Tab list.
                        createParams.ExStyle |= WS_EX_TOOLWINDOW;
                    }

                    if (this.settings.isTransparencyForClick)
                    {
                        // Mouse input passes through to whatever lies under the window.
                        createParams.ExStyle |= WS_EX_TRANSPARENT;
                    }

                    if (this.settings.isNoGetFocus || isTaskbarBackingMode)
                    {
                        // Backing windows never activate, even when isNoGetFocus is false.
                        createParams.ExStyle |= WS_EX_NOACTIVATE;
                    }

                    if (!isTaskbarBackingMode)
                    {
                        // Only non-backing overlays are created topmost; a topmost backing window
                        // would cover the taskbar instead of sitting under it.
                        createParams.ExStyle |= WS_EX_TOPMOST;
                    }
                }

                return createParams;
            }
        }

        /// <summary>
        /// Derived from the global isShowFlags setting on every read, not from this form's
        /// settings, so every ColorForm switches between label and picture together.
        /// </summary>
        public uint ShowMode
        {
            get
            {
                return Properties.Settings.Default.isShowFlags
                    ? (uint)ShowModeEnum.Picture
                    : (uint)ShowModeEnum.Label;
            }
        }

        /// <summary>
        /// Отображающаяся форма содержит актуальную картинку
        /// </summary>
        public bool IsPictureReady { get; private set; } = false;

        /// <summary>
        /// Хэш последней отрисованной картинки
        /// </summary>
        public string currentFlagHash;

        /// <summary>
        /// Последний примененый множитель масштабирования
        /// </summary>
        private int currentFlagZoom = -999999999;
        /// <summary>
        /// Designer component container, disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Блокиратор для потоков (используется при операциях со слоями яп)
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// settings is optional; null is replaced with defaults, so later code can read
        /// this.settings freely.
        /// </summary>
        public ColorForm(ColorFormCreateSettings settings = null)
        {
            // Runs before this.settings is assigned, so any handle created here would get base
            // CreateParams. The handle is normally first created at the Handle read below.
            InitializeComponent();

            if (settings == null) settings = new ColorFormCreateSettings();
             
            // Set before the handle exists so the window never gets a taskbar button.
            ShowInTaskbar = false;
            this.settings = settings;

            IsScreenLabel  = settings.isScreenLabelForm;
            IsScreenFrame = settings.isScreenFrameForm;
            // The same colour for background and TransparencyKey makes every pixel outside the
            // painted glyph path see-through and click-through.
            if (IsScreenLabel)
            {
                BackColor = Color.LimeGreen;
                TransparencyKey = Color.LimeGreen;
            }

            // Reading Handle forces native window creation now. This runs CreateParams with
            // settings in place and then OnHandleCreated, before the raw style calls below.
            var handle = Handle;

            // A disabled window receives no mouse or keyboard input.
            if (!settings.isEnable) { NativeMethods.EnableWindow(handle, false); }

            var windowLong = NativeMethods.GetWindowLong(handle, GWL_STYLE);
            // Clears the caption and sizing-border bits from the style word read just above.
            NativeMethods.SetWindowLong(handle, GWL_STYLE, (uint)(windowLong & ~WS_CAPTION & ~WS_THICKFRAME));

            if (IsTaskbarBackingMode())
            {
                // Starts again from the style word read before the previous call, so the result is
                // the stripped style plus the popup, visible and clip-siblings bits.
                NativeMethods.SetWindowLong(handle, GWL_STYLE, (uint)(windowLong & ~WS_CAPTION & ~WS_THICKFRAME) | WS_POPUP | WS_VISIBLE | WS_CLIPSIBLINGS);

                int windowLongEx = NativeMethods.GetWindowLong(handle, GWL_EXSTYLE);
                NativeMethods.SetWindowLong(handle, GWL_EXSTYLE, windowLongEx | (settings.isHideForAltTab ? WS_EX_TOOLWINDOW : 0));

                // Finds the desktop's Progman window and its SHELLDLL_DefView child, then makes
                // this window a child of that view so it lives in the desktop layer.
                var progmanHandle = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Progman", null);
                var desktopViewHandle = NativeMethods.FindWindowEx(progmanHandle, IntPtr.Zero, "SHELLDLL_DefView", null);
                NativeMethods.SetParent(handle, desktopViewHandle);

                ShowInTaskbar = false;
            }
            else
            {
                // Ordinary overlays use the WinForms properties for borderless and topmost; the
                // native exstyle is reasserted later in ApplyExtendedStyles.
                FormBorderStyle = FormBorderStyle.None;
                TopMost = true;
            }

            // Collapses the window to 0x0 at the origin without redrawing, so nothing shows until
            // Update or a placement call sizes it.
            NativeMethods.MoveWindow(handle, x: 0, y: 0, width: 0, height: 0, redraw: false);

            if (settings.isImageForm || settings.isLabelForm)
            {
                // User painting with double buffering lets OnPaint draw the whole surface at once;
                // ResizeRedraw repaints on every size change.
                SetStyle(ControlStyles.UserPaint 
                    | ControlStyles.ResizeRedraw 
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                if (settings.isOnLabelClickEvent)
                {
                    // Clicks on bare form pixels reach the same handler as clicks on the label.
                    MouseDown += new MouseEventHandler(Label_MouseDown);
                    MouseUp += new MouseEventHandler(Label_MouseUp);
                }
            }

            if (settings.isLabelForm || settings.isImageForm)
            {
                // The label sits at the origin with AutoSize on, so in label mode Update can copy
                // its Width and Height onto the form.
                MainForm.MyLabel flyLabel = new MainForm.MyLabel()
                {
                    Name = FlyLabelName,
                    Font = LayoutIndicator.Properties.Settings.Default.cursorLabelFont,
                    AutoSize = true,
                    Location = MainForm.zeroPoint,
                    Margin = MainForm.zeroPadding,
                    Padding = MainForm.zeroPadding,
                    TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias
                };
                if (settings.isOnLabelClickEvent)
                {
                    // Only MouseDown is wired on the label; Label_MouseDown reaches the owning
                    // ColorForm through the sender's Parent.
                    flyLabel.MouseDown += new MouseEventHandler(Label_MouseDown);
                }
                Controls.Add(flyLabel);
                _flyLabel = flyLabel;
            }
            
            // Every form starts hidden; callers show it after positioning.
            this.Hide();
        }

        /// <summary>
        /// Runs for every native handle, including recreations. Extended styles and capture
        /// exclusion are properties of the handle, so they are reapplied here, and the count is
        /// kept for diagnostics.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _handleCreatedCount++;
            ApplyExtendedStyles();
            ApplyCaptureExclusion();

            if (IsScreenFrame)
            {
                // A new handle has no region, so the frame ring is rebuilt for the current size.
                UpdateFrameRegion();
            }
        }

        /// <summary>
        /// Factory that only forwards to the constructor.
        /// </summary>
        internal static ColorForm init(ColorFormCreateSettings settings = null)
        {
            return new ColorForm(settings);
        }

        /// <summary>
        /// Covers the taskbar's full screen rectangle through MainForm.setPosition.
        /// </summary>
        internal void moveOnTaskBar(Window taskBarWindow)
        {
            var taskBarBounds = taskBarWindow.Size;
            MainForm.setPosition(this, taskBarBounds.Left, taskBarBounds.Top, taskBarBounds.Width, taskBarBounds.Height, true);
        }

        /// <summary>
        /// Does nothing unless this is a backing form with a handle. The first SetWindowPos only
        /// moves the window into the non-topmost band (no move, no size). The second uses the
        /// taskbar handle as the insert-after window, placing this form just below the taskbar in
        /// z-order at the taskbar's screen rectangle.
        /// </summary>
        internal void PlaceAsTaskbarBacking(Window taskBarWindow, bool show = true)
        {
            if (!IsTaskbarBackingMode() || !IsHandleCreated)
            {
                return;
            }

            var taskBarBounds = taskBarWindow.Size;
            var flags = SWP_NOACTIVATE;
            // SWP_SHOWWINDOW is added only on request, so a hidden backing form can be
            // repositioned without appearing.
            if (show) flags |= SWP_SHOWWINDOW;

            // The topmost flag is cleared at three levels (WinForms property, exstyle bit, z-order
            // band) before the final placement.
            var windowLong = NativeMethods.GetWindowLong(Handle, GWL_STYLE);
            NativeMethods.SetWindowLong(Handle, GWL_STYLE, windowLong | WS_VISIBLE | WS_CLIPSIBLINGS);
            TopMost = false;

            int windowLongEx = NativeMethods.GetWindowLong(Handle, GWL_EXSTYLE);
            NativeMethods.SetWindowLong(Handle, GWL_EXSTYLE, windowLongEx & ~WS_EX_TOPMOST);

            NativeMethods.SetWindowPos(
                Handle,
                NativeConstants.HWND_NOTOPMOST,
                0,
                0,
                0,
                0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

            NativeMethods.SetWindowPos(
                Handle,
                taskBarWindow.Handle,
                taskBarBounds.Left,
                taskBarBounds.Top,
                taskBarBounds.Width,
                taskBarBounds.Height,
                flags);
        }

        /// <summary>
        /// Requires all four edges to match exactly; a one-pixel difference returns false.
        /// </summary>
        internal bool IsOnTaskBar(Window taskBarWindow)
        {
            var taskBarBounds = taskBarWindow.Size;
            return Left == taskBarBounds.Left
                && Top == taskBarBounds.Top
                && Right == taskBarBounds.Right
                && Bottom == taskBarBounds.Bottom;
        }

        /// <summary>
        /// Uses origin (0,0) with the taskbar's size. For a window reparented under the desktop
        /// view, SetWindowPos takes coordinates in the parent's client space. A zero insert-after
        /// handle is HWND_TOP, and no NOZORDER flag is passed, so the window also rises to the top
        /// of its siblings.
        /// </summary>
        internal void PlaceBehindTaskbar(Window taskBarWindow, bool show = false)
        {
            if (!IsTaskbarBackingMode() || !IsHandleCreated)
            {
                return;
            }

            var taskBarBounds = taskBarWindow.Size;
            var bounds = new Rectangle(0, 0, taskBarBounds.Width, taskBarBounds.Height);
            var flags = SWP_NOACTIVATE;
            if (show) flags |= SWP_SHOWWINDOW;

            NativeMethods.SetWindowPos(
                Handle,
                IntPtr.Zero,
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                flags);
            // Records the requested rectangle for IsPlacedBehindTaskbar; the actual window
            // position is never read back.
            _lastTaskbarBounds = bounds;
        }

        /// <summary>
        /// Compares only the recorded rectangle with the taskbar's current size. For example, a
        /// 1920x48 taskbar expects (0,0,1920,48); if the taskbar is resized, the result turns false
        /// until PlaceBehindTaskbar runs again.
        /// </summary>
        internal bool IsPlacedBehindTaskbar(Window taskBarWindow)
        {
            if (!IsTaskbarBackingMode() || !Visible || _lastTaskbarBounds == null)
            {
                return false;
            }

            var taskBarBounds = taskBarWindow.Size;
            var bounds = new Rectangle(0, 0, taskBarBounds.Width, taskBarBounds.Height);
            return _lastTaskbarBounds.Value == bounds;
        }

        /// <summary>
        /// Calls from other threads are handed to MainForm.SafeInvoke with the same arguments, and
        /// this call returns at once; the marshalled call re-enters on the UI thread.
        /// </summary>
        public void Update(uint layoutIndex, IndicatorFormUpdateSettings updateSetting = null)
        {
            if (InvokeRequired)
            {
                MainForm.SafeInvoke(this, () => Update(layoutIndex, updateSetting), $"{nameof(ColorForm)}.{nameof(Update)}", nameof(ColorForm));
                return;
            }


            // Only mouse and caret forms react; other forms return without touching their state.
            if (!(settings.isMouseForm || settings.isCaretForm)) { return; }
            if (!(Properties.Settings.Default.isShowMPFly || Properties.Settings.Default.isShowCaretFly))
            {
                // With both the pointer and caret indicators switched off in settings, the form is
                // hidden instead of updated.
                Hide();
                return;
            }

            // Transparency is a percentage, taken from updateSetting when given and from the
            // global setting otherwise; 25 gives Opacity 0.75.
            var transparency = updateSetting?.transparency ?? Properties.Settings.Default.MPFlyTransparency;
            Opacity = 1d - (transparency / 100d);

            
            // A missing label is only written to the console; the code below still uses _flyLabel.
            if (!Controls.ContainsKey(FlyLabelName))
            {
                Console.WriteLine($"Ошибка! На Color-форме нет контрола {FlyLabelName}");
            }
            if (ShowMode != (uint)ShowModeEnum.Label)
            {
                // Picture mode hides the label so only the bitmap is painted.
                _flyLabel.Hide();
            }
            if (ShowMode != (uint)ShowModeEnum.Picture)
            {
                // Outside picture mode the flag is marked stale and the clip region is removed, so
                // a label or colour box is not cut to the last flag's size.
                IsPictureReady = false;
                ResetFormClip();
            }
            
            if (ShowMode == (uint)ShowModeEnum.Label)
            {
                // Если требуется отображение курсории только языком ввода
                // Захватываем блокиратор, чтобы дождаться завершения операция перемещения слоя яп
                lock (_locker)
                {
                    // Layout settings are read under the lock so they are not read while a layout
                    // operation holding _locker is running.
                    var layout = MainForm.EnsureLayoutSettingsStorage().GetByIndex(layoutIndex);
                    // With the alternative colour enabled the fly background colour is used;
                    // otherwise the layout's primary colour.
                    BackColor = (layout.isUseAlternativeColor) ? MainForm.EnsureLayoutSettingsStorage().FlyBackgroundColorByIndex(layoutIndex) :
                                                                             MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(layoutIndex);
                    // Current Caps Lock, Scroll Lock and Num Lock states, read fresh on every
                    // update.
                    bool capsState = NativeMethods.CapsState();
                    bool scrollState = NativeMethods.ScrollState();
                    bool numState = NativeMethods.NumState();
                    // Keys-only mode is on when the layout text is off, keyboard state is on, and
                    // at least one enabled key is actually active. For example, label off, state
                    // on, caps enabled and Caps Lock on gives true. Non-short-circuit & and | are
                    // used on plain bools.
                    bool isOnlyKeysStates = (!Properties.Settings.Default.isShowMPLabel
                                          && Properties.Settings.Default.isShowMPKeyboardState
                                          && ((Properties.Settings.Default.isShowMPCaps & capsState)
                                          || (Properties.Settings.Default.isShowMPScroll & scrollState)
                                          || (Properties.Settings.Default.isShowMPNum & numState)));
                    if (Properties.Settings.Default.isShowMPLabel | isOnlyKeysStates)
                    {
                        var labelText = MainForm.GetLayoutNameByIndex(layoutIndex);
                        _flyLabel.Font = LayoutIndicator.Properties.Settings.Default.cursorLabelFont;
                        // Text colour is the alternative label colour when enabled, otherwise
                        // black.
                        _flyLabel.ForeColor = (layout.isUseAlternativeColor) ? MainForm.EnsureLayoutSettingsStorage().FlyLabelColorByIndex(layoutIndex) : Color.Black;
                        if (layout.isUseAlternativeText)
                            labelText = MainForm.EnsureLayoutSettingsStorage().FlyTextByIndex(layoutIndex);
                        // In keys-only mode the layout name is dropped, so the text holds only key
                        // names.
                        if (isOnlyKeysStates)
                            labelText = "";
                        if (Properties.Settings.Default.isShowMPKeyboardState)
                        {
                            // The separator is evaluated at each append, so "|" appears only
                            // between items. A name "EN" with Caps and Num on gives "EN|caps|num";
                            // keys-only with Scroll and Num on gives "scroll|num".
                            Func<string> separator = () => (labelText.Length == 0) ? "" : "|";
                            if (Properties.Settings.Default.isShowMPCaps & capsState)
                                labelText = labelText + separator() + "caps";
                            if (Properties.Settings.Default.isShowMPScroll & scrollState)
                                labelText = labelText + separator() + "scroll";
                            if (Properties.Settings.Default.isShowMPNum & numState)
                                labelText = labelText + separator() + "num";
                        }
                        _flyLabel.Text = labelText;

                        // The label is put back at the origin and the form takes its auto-sized
                        // dimensions, so the form fits the text exactly.
                        _flyLabel.Location = zeroPoint;
                        _flyLabel.Show();
                        Width = _flyLabel.Width;
                        Height = _flyLabel.Height;
                    }
                    else
                    {
                        _flyLabel.Hide();
                        // With no text to show, the form becomes a plain square colour box whose
                        // side is updateSetting.size or the global MPFlySize.
                        Width = (int)(updateSetting == null ? LayoutIndicator.Properties.Settings.Default.MPFlySize : updateSetting.size);
                        Height = (int)(updateSetting == null ? LayoutIndicator.Properties.Settings.Default.MPFlySize : updateSetting.size);
                    }
                }
            }
            if (ShowMode == (uint)ShowModeEnum.Picture)
            {
                // Если требуется обновление картинки
                // Захватываем блокиратор, чтобы дождаться завершения операция перемещения слоя яп
                lock (_locker)
                {
                    // Kept only for the diagnostics report.
                    _requestedLayoutIndex = layoutIndex;
                    try
                    {
                        var flag = FlagUnion.GetFlagByLangIndex(layoutIndex);
                        // Records requested code, resolved hash and diagnostic text for the
                        // report.
                        _flagResolution = $"requested='{flag.requestedCode}', resolved='{flag.hash}', {flag.diagnostic}";
                        if (!String.IsNullOrEmpty(flag.diagnostic))
                        {
                            // A non-empty diagnostic is copied, with a timestamp, into
                            // _lastFlagError. Successful updates never clear that field, so the
                            // last problem stays visible.
                            _lastFlagError = $"{DateTime.Now:O} resolution: {_flagResolution}";
                        }
                        // Требуется обновлять каринку флага, если:
                        bool flagChanged = currentFlagHash != flag.hash // Изображение флага не соответствует требуемому (например после смены флага)
                            || (currentFlagZoom != Properties.Settings.Default.FlagsZoom); // Не соответствует  требуемый зум
                        bool needRepaint = flagChanged;
                        // When _flagImage is null this sets needRepaint, so the short-circuit on
                        // the next line never reads Size from a null image.
                        needRepaint |= !IsPictureReady || _flagImage == null;
                        needRepaint = needRepaint || ClientSize != _flagImage.Size;

                        // The bitmap is rebuilt only on a hash or zoom change or a missing
                        // picture. A client size mismatch alone reuses the cached image and only
                        // resizes and repaints.
                        if (flagChanged || !IsPictureReady || _flagImage == null)
                        {
                            // Marked not ready while preparing so a paint in between draws
                            // nothing.
                            IsPictureReady = false;
                            
                            Image flagImage;
                            try
                            {
                                flagImage = ImageHelper.PrepareFlagImage(
                                    flag.bitmap,
                                    flag.hash,
                                    Properties.Settings.Default.FlagsZoom,
                                    48);
                            }
                            catch (Exception ex)
                            {
                                // If preparation throws, a fallback flag is built from the
                                // requested code and the layout's upper-cased two-letter language
                                // code. Its bitmap is used as is, and the displayed hash is
                                // appended to the resolution text.
                                _lastFlagError = $"{DateTime.Now:O} prepare: {ex}";
                                flag = FlagUnion.CreateFallbackFlag(
                                    flag.requestedCode,
                                    LayoutIndicator.Helpers.SystemLanguage.TwoLettersByIndex(layoutIndex).ToUpperInvariant(),
                                    _lastFlagError);
                                flagImage = flag.bitmap;
                                _flagResolution += $"; displayed='{flag.hash}'; {flag.diagnostic}";
                            }
                            // The cache keys take the hash of what is actually shown (the
                            // fallback's hash after a failure) and the current zoom.
                            _flagImage = flagImage;
                            currentFlagHash = flag.hash;
                            currentFlagZoom = Properties.Settings.Default.FlagsZoom;
                            _lastFlagUpdate = DateTime.Now;
                        }
                        
                        // Client area, clip region and readiness are set on every picture-mode
                        // call, even when the image was reused.
                        ClientSize = _flagImage.Size;
                        ClipFormToImageSize(_flagImage.Size);
                        IsPictureReady = true;
                        if (needRepaint)
                        {
                            // Update() with no arguments is Control.Update, not this method. After
                            // Invalidate it makes a visible form paint right away instead of
                            // waiting for the message queue.
                            Invalidate();
                            if (Visible)
                            {
                                Update();
                            }
                        }
                        // Returning here keeps a successful update out of the catch block below.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // On any failure the error is recorded and the hash is cleared, so the
                        // next call rebuilds the image. The form is hidden and the error logged.
                        _lastFlagError = $"{DateTime.Now:O} update: {ex}";
                        IsPictureReady = false;
                        currentFlagHash = null;
                        Hide();
                        log?.Invoke(_lastFlagError);

                    }
                }
            }
        }

        /// <summary>
        /// Builds a multi-line text report from the cached flag state, paint counters, handle count
        /// and capture-exclusion result.
        /// </summary>
        public string GetFlagDiagnostics()
        {
            string imageSize;
            // The image size is read inside try so that an image whose Size cannot be read still
            // yields a report.
            try { imageSize = _flagImage == null ? "none" : _flagImage.Size.ToString(); }
            catch (Exception ex) { imageSize = "unreadable: " + ex.GetType().Name + ": " + ex.Message; }
            return $"renderer=form-bitmap; mode={ShowMode}; ready={IsPictureReady}; requestedLayout={_requestedLayoutIndex}\n" +
                   "  resolution: " + _flagResolution + "\n" +
                   $"  prepared='{currentFlagHash}'; zoom={currentFlagZoom}; image={imageSize}; client={ClientSize}; region={(Region == null ? "none" : "set")}\n" +
                   $"  updated={_lastFlagUpdate:O}; painted={_lastFlagPaint:O}; paintCount={_flagPaintCount}; paintedFlag='{_paintedFlagHash}'\n" +
                   $"  handleCreatedCount={_handleCreatedCount}; captureExclusion={_captureExclusion}\n" +
                   "  lastFlagError (retained): " + _lastFlagError;
        }

        /// <summary>
        /// When the form becomes visible with a ready picture, Refresh paints at once so the flag
        /// shows without waiting for a later paint.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && IsPictureReady && ShowMode == (uint)ShowModeEnum.Picture)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Styles and capture exclusion are applied again at load, then IsLoaded is raised for
        /// callers that wait on it.
        /// </summary>
        private void ColorForm_Load(object sender, EventArgs e)
        {
            ApplyExtendedStyles();
            ApplyCaptureExclusion();
            IsLoaded = true;
         }
        /// <summary>
        /// Adds click-through after creation by OR-ing WS_EX_TRANSPARENT into the live extended
        /// style; reading Handle creates the window if it does not exist yet.
        /// </summary>
        public void setTransparentlyForClick()
        {
            int windowLongEx = NativeMethods.GetWindowLong(Handle, GWL_EXSTYLE);
            NativeMethods.SetWindowLong(Handle, GWL_EXSTYLE, windowLongEx | WS_EX_TRANSPARENT);
        }

        /// <summary>
        /// Reasserts backing mode on a live handle: popup and visible style bits, reparenting under
        /// the desktop view (only when that view is found), then SendToBack to drop to the bottom
        /// of its siblings. It can be called repeatedly.
        /// </summary>
        internal void EnsureTaskbarBackingMode()
        {
            if (!IsHandleCreated || !IsTaskbarBackingMode())
            {
                return;
            }

            int windowLong = NativeMethods.GetWindowLong(Handle, GWL_STYLE);
            NativeMethods.SetWindowLong(
                Handle,
                GWL_STYLE,
                windowLong | WS_POPUP | WS_VISIBLE | WS_CLIPSIBLINGS);

            IntPtr progmanHandle = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Progman", null);
            IntPtr desktopViewHandle = NativeMethods.FindWindowEx(progmanHandle, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (desktopViewHandle != IntPtr.Zero)
            {
                NativeMethods.SetParent(Handle, desktopViewHandle);
            }

            SendToBack();
        }

        /// <summary>
        /// Returns early when no extended-style option applies, leaving the style untouched.
        /// Otherwise it ORs the needed bits into the current extended style.
        /// </summary>
        private void ApplyExtendedStyles()
        {
            if (!IsHandleCreated || settings == null)
            {
                return;
            }

            bool isTaskbarBackingMode = IsTaskbarBackingMode();
            if (!(settings.isTransparencyForClick || settings.isHideForAltTab || settings.isNoGetFocus || isTaskbarBackingMode))
            {
                return;
            }

            int windowLongEx = NativeMethods.GetWindowLong(Handle, GWL_EXSTYLE)
                | (settings.isHideForAltTab ? WS_EX_TOOLWINDOW : 0)
                | (settings.isTransparencyForClick ? WS_EX_TRANSPARENT : 0)
                | (settings.isNoGetFocus || isTaskbarBackingMode ? WS_EX_NOACTIVATE : 0)
                | (isTaskbarBackingMode ? 0 : WS_EX_TOPMOST);
            if (isTaskbarBackingMode)
            {
                // A topmost bit left over from earlier creation is stripped explicitly, because
                // OR-ing alone cannot clear it.
                windowLongEx &= ~WS_EX_TOPMOST;
            }
            NativeMethods.SetWindowLong(Handle, GWL_EXSTYLE, windowLongEx);

            if (!isTaskbarBackingMode)
            {
                // For ordinary overlays the topmost z-order band is also enforced, not just the
                // style bit.
                EnsureTopMostNoActivate();
            }
        }

        /// <summary>
        /// Does nothing for backing forms or before the handle exists. It sets the WinForms
        /// property, the style bit and the HWND_TOPMOST z-order without moving, resizing or
        /// activating; show optionally reveals the window too.
        /// </summary>
        internal void EnsureTopMostNoActivate(bool show = false)
        {
            if (!IsHandleCreated || IsTaskbarBackingMode())
            {
                return;
            }

            TopMost = true;

            int windowLongEx = NativeMethods.GetWindowLong(Handle, GWL_EXSTYLE);
            NativeMethods.SetWindowLong(Handle, GWL_EXSTYLE, windowLongEx | WS_EX_TOPMOST);

            uint flags = SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE;
            if (show) flags |= SWP_SHOWWINDOW;

            NativeMethods.SetWindowPos(
                Handle,
                NativeConstants.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                flags);
        }

        /// <summary>
        /// Backing forms are skipped, so only overlays are hidden from screen captures. The result
        /// text is stored for diagnostics, and failures are logged with the Win32 error code.
        /// </summary>
        private void ApplyCaptureExclusion()
        {
            if (!IsHandleCreated || settings == null || IsTaskbarBackingMode())
            {
                return;
            }

            bool ok = NativeMethods.SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE);
            int error = ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            _captureExclusion = $"WDA_EXCLUDEFROMCAPTURE: ok={ok}; Win32={error}";
            if (!ok)
            {
                log?.Invoke($"Не удалось исключить окно из screen capture. Win32={error}");
            }
        }

        private bool IsTaskbarBackingMode()
        {
            return IsTaskbarBackingMode(settings);
        }

        private static bool IsTaskbarBackingMode(ColorFormCreateSettings settings)
        {
            // Null settings mean not backing mode; either of the two flags turns it on.
            return settings != null && (settings.isTaskbarBackingForm || settings.isShowAfterTaskbar);
        }

        /// <summary>
        /// Возвращает путь (shape), который формирует отображаемый текст
        /// Это необходимо для формирования формы, которая не будет перекрывать лэйблы и текстбоксы, накрытые оверлеем над которым будет находиться данная форма
        /// </summary>
        public GraphicsPath getScreenLabelShape()
        {
            // The first call always rebuilds, because Equals against the initially null cached
            // font is false.
            var font = LayoutIndicator.Properties.Settings.Default.screenLabelFont;
            var isChangeFont = !font.Equals(this.CurrentScreenLabelFont);

            var isChangeText = !CurrentScreenLabelText.Equals(ScreenLabelText);
            if (isChangeFont || isChangeText)
            {
                // пересоздаем path
                this.CurrentScreenLabelPath.Reset();
                // Builds the glyph outline of ScreenLabelText at zeroPoint, using the font's
                // family, style and size as the em height.
                this.CurrentScreenLabelPath.AddString(ScreenLabelText, font.FontFamily, (int)font.Style, font.Size, zeroPoint, labelFormat);
                CurrentScreenLabelText = ScreenLabelText;
                // A separate copy of the font is kept as the cache key for the next comparison.
                CurrentScreenLabelFont = (Font)font.Clone();
            }
            // Returns the shared cached path; callers must not dispose or change it.
            return CurrentScreenLabelPath;
        }

        /// <summary>
        /// Возвращает размер формы (ширину и высоту), включающий текст в текущем шрифте (с учетом принудительного обновления пути, если шрифт поменялся 
        /// с прошлого вызова)
        /// </summary>
        public RectangleF GetScreenLabelBounds()
        {
            // Measures a disposable clone so the cached path is left as it is. The bounds can
            // start away from (0,0) because of glyph spacing, which OnPaint corrects by
            // translating.
            using (var gp = (GraphicsPath)getScreenLabelShape().Clone())
                return gp.GetBounds();
        }

        /// <summary>
        /// Values below 1 become 1. The region is rebuilt only when the value changes or no region
        /// exists yet.
        /// </summary>
        public void SetFrameThickness(int thickness)
        {
            var normalized = Math.Max(1, thickness);
            if (_frameThickness == normalized && Region != null)
            {
                return;
            }

            _frameThickness = normalized;
            UpdateFrameRegion();
        }

        /// <summary>
        /// The frame ring depends on the window size, so every size change rebuilds it.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (IsScreenFrame)
            {
                UpdateFrameRegion();
            }
        }

        /// <summary>
        /// Builds a rectangular ring. A 200x100 form with thickness 10 keeps (0,0,200,100) minus
        /// (10,10,180,80). Thickness is capped at half the shorter side: a 20x6 form with thickness
        /// 10 gets 3, the inner height becomes 0, and the whole rectangle is used.
        /// </summary>
        private void UpdateFrameRegion()
        {
            if (!IsScreenFrame || Width <= 0 || Height <= 0)
            {
                return;
            }

            var thickness = Math.Min(_frameThickness > 0 ? _frameThickness : 1, Math.Min(Width, Height) / 2);
            var outerBounds = new Rectangle(0, 0, Width, Height);
            using (var outerPath = new GraphicsPath())
            using (var innerPath = new GraphicsPath())
            {
                outerPath.AddRectangle(outerBounds);
                var innerWidth = Math.Max(0, Width - thickness * 2);
                var innerHeight = Math.Max(0, Height - thickness * 2);

                if (innerWidth > 0 && innerHeight > 0)
                {
                    innerPath.AddRectangle(new Rectangle(thickness, thickness, innerWidth, innerHeight));
                    using (var frameRegion = new Region(outerPath))
                    {
                        frameRegion.Exclude(innerPath);
                        var oldRegion = Region;
                        Region = frameRegion.Clone(); // Если вернуть frameRegion, его вызванный Dispose похоронит всё
                        // The old region is disposed only after the form holds the new one.
                        oldRegion?.Dispose();
                    }
                }
                else
                {
                    // With no room for an inner hole, the region is the full outer rectangle.
                    var oldRegion = Region;
                    Region = new Region(outerPath);
                    oldRegion?.Dispose();
                }
            }
        }

        /// <summary>
        /// Frame forms keep their ring region, and empty sizes are ignored. A 64x48 image gives a
        /// region of (0,0,64,48), rebuilt only when the size differs or no region exists.
        /// </summary>
        private void ClipFormToImageSize(Size imageSize)
        {
            if (IsScreenFrame || imageSize.Width <= 0 || imageSize.Height <= 0)
            {
                return;
            }

            if (Region != null && _flagClipSize == imageSize)
            {
                return;
            }

            var oldRegion = Region;
            Region = new Region(new Rectangle(Point.Empty, imageSize));
            _flagClipSize = imageSize;
            oldRegion?.Dispose();
        }

        /// <summary>
        /// Drops the clip and clears the cached size, so the next ClipFormToImageSize builds a new
        /// region. Frame forms keep theirs.
        /// </summary>
        private void ResetFormClip()
        {
            if (IsScreenFrame || Region == null)
            {
                return;
            }

            var oldRegion = Region;
            Region = null;
            _flagClipSize = Size.Empty;
            oldRegion.Dispose();
        }

        /// <summary>
        /// Mouse and caret forms in picture mode only draw the prepared bitmap, or nothing while it
        /// is not ready. All other cases fall through to the screen-label, frame or default paint
        /// below.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (settings?.isMouseForm == true || settings?.isCaretForm == true)
            {
                if (ShowMode == (uint)ShowModeEnum.Picture)
                {
                    if (!IsPictureReady || _flagImage == null)
                    {
                        return;
                    }

                    try
                    {
                        // Drawn unscaled at the origin, so the bitmap's pixel size matches the
                        // client size and clip region set in Update.
                        e.Graphics.DrawImageUnscaled(_flagImage, Point.Empty);
                        _lastFlagPaint = DateTime.Now;
                        _paintedFlagHash = currentFlagHash;
                        _flagPaintCount++;
                    }
                    catch (Exception ex)
                    {
                        // A paint failure marks the picture stale and hides the form, so it does
                        // not keep failing on every repaint until Update succeeds.
                        _lastFlagError = $"{DateTime.Now:O} paint: {ex}";
                        IsPictureReady = false;
                        Hide();
                        log?.Invoke(_lastFlagError);
                    }
                    return;
                }
            }

            if (IsScreenLabel)
            {
                // Translating by the negative bounds origin moves the glyph path's top-left corner
                // onto the client origin.
                var bounds = GetScreenLabelBounds();
                var state = e.Graphics.Save();
                e.Graphics.TranslateTransform(-bounds.X, -bounds.Y);
                using (var brush = new SolidBrush(LabelColor))
                {
                    e.Graphics.FillPath(brush, this.getScreenLabelShape());
                }
                e.Graphics.Restore(state);
            }
            else if (IsScreenFrame)
            {
                // Fills the whole client area; the ring-shaped Region keeps only the frame
                // visible.
                using (var brush = new SolidBrush(this.BackColor))
                {
                    e.Graphics.FillRectangle(brush, ClientRectangle);
                }
            }
            else
            {
                // Label and colour-box modes use the default paint of the background and the child
                // label.
                base.OnPaint(e);
            }
        }

        /// <summary>
        /// Empty handler wired in InitializeComponent; it runs alongside Label_MouseDown when that
        /// is also attached.
        /// </summary>
        private void ColorForm_MouseDown(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Wired to MouseUp when isOnLabelClickEvent is set; its body is empty, so clicks act on
        /// mouse down only.
        /// </summary>
        private void Label_MouseUp(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Each button maps to a user command id: -1 left, -2 right, -3 middle. A configured,
        /// active command runs through the open MainForm; if no MainForm is open, nothing runs.
        /// Otherwise left switches to the next layout, right to the previous, and middle does
        /// nothing.
        /// </summary>
        private void Label_MouseDown(object sender, MouseEventArgs e)
        {
            var mainForm = System.Windows.Forms.Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            String command = "";
            bool commandActive = true;
            // Matches on the button's name, so other buttons fall past every case straight to the
            // Show step.
            switch (e.Button.ToString())
            {
                case "Left":
                    {
                        // While the caret indicator is being moved, a left press neither switches
                        // layout nor reaches the Show step.
                        if (CaretIndicator.IsMoved())
                            return;

                        var commandId = -1;
                        // The lambda writes into the captured command and commandActive locals,
                        // which the check below reads.
                        Action<int> getCommandSettings = index => 
                        {
                            command = App_Code.Forms.EditCommandForm.GetSettingsCommand(index);
                            commandActive = App_Code.Forms.EditCommandForm.getCommandActive(index);
                        };
                        getCommandSettings(commandId);
                        if (command.Length != 0 && commandActive)
                        {
                            mainForm?.RunUserCommand(commandId);
                        }
                        else
                        {
                            LayoutIndicator.Helpers.SystemLanguage.TurnNext(); 
                        }
                    }
                    break;
                case "Right": // Переключение на предыдущий слой
                    {
                        var commandId = -2;
                        Action<int> getCommandSettings = index =>
                        {
                            command = App_Code.Forms.EditCommandForm.GetSettingsCommand(index);
                            commandActive = App_Code.Forms.EditCommandForm.getCommandActive(index);
                        };
                        getCommandSettings(commandId);
                        if (command.Length != 0 && commandActive)
                        {
                            mainForm?.RunUserCommand(commandId);
                        }
                        else
                        {
                            LayoutIndicator.Helpers.SystemLanguage.TurnPrevious();
                        }
                    }
                    break;
                case "Middle": // Запуск пользовательской команды (с номером меньше 0 можно запускать только пользовательские команды для форм)
                    {
                        var commandId = -3;
                        Action<int> getCommandSettings = index =>
                        {
                            command = App_Code.Forms.EditCommandForm.GetSettingsCommand(index);
                            commandActive = App_Code.Forms.EditCommandForm.getCommandActive(index);
                        };
                        getCommandSettings(commandId);
                        if (command.Length != 0 && commandActive)
                        {
                            mainForm?.RunUserCommand(commandId);
                        }
                    }
                    break;
            }

            // Показываем цветную форму, на которой произошёл клик
            var senderAsForm = (sender as ColorForm) ?? ((sender as Control)?.Parent as ColorForm);
            if (senderAsForm == null) return;
            senderAsForm.Show();
            
        }

        private void ColorForm_MouseClick(object sender, MouseEventArgs e)
        {
        }

        private static void ColorForm_MouseClick_static(object sender, MouseEventArgs e)
        {
        }

        private static void ColorForm_MouseClick_static(object sender, EventArgs e)
        {
        }

        private void ColorForm_MouseUp(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Используется:
        /// Для сохранения редактируемых параметров цветной формы
        /// Для восстановления текущего состояния цветной формы при откате её параметров по CTRL-Z
        /// </summary>
        public ColorForm Clone()
        {
            // Makes a copy by serializing this object into a memory stream, rewinding it and
            // deserializing a new ColorForm from it.
            var binFormatter = new BinaryFormatter();
            MemoryStream mStream = new MemoryStream();
            binFormatter.Serialize(mStream, this);
            mStream.Seek(0, SeekOrigin.Begin);
            return (ColorForm)binFormatter.Deserialize(mStream);
        }

        /// <summary>
        /// Static and replaceable; every call site uses ?.Invoke, so setting it to null silences
        /// logging.
        /// </summary>
        public static Action<string> log = (string text) => MainForm.Log(text, nameof(ColorForm));

        /// <summary>
        /// Disposes designer components when disposing is true, then lets the base Form release the
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: a 0x0 client area, the resource icon, and wiring of Load and the form's
        /// mouse handlers. It runs before the constructor assigns settings.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ColorForm));
            this.SuspendLayout();
            // 
            // ColorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ColorForm";
            this.Text = "ColorForm";
            this.Load += new System.EventHandler(this.ColorForm_Load);
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ColorForm_MouseClick);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ColorForm_MouseDown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ColorForm_MouseUp);
            this.ResumeLayout(false);
        }
    }
}
