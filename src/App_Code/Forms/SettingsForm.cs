/*
 * Settings window that adds screen-frame side toggles to its designer layout, applies localized
 * text, and builds a diagnostic report for the developer tab. The constructor runs
 * InitializeComponent first, because InitializeScreenFrameSideButtons then rebuilds
 * tableLayoutPanel16 around a new group box. Localized strings are applied synchronously on Load,
 * or later through MainForm.Scheduler via LoadLocalizedStrings, which skips the work if the form
 * has been disposed by then. DevLogFillAsync appends a report to devlogBox through WriteToDevLog.
 * The shared devLogVersion counter lets only the newest run keep writing after each await.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

using irrKlang;

using System.Diagnostics;
using LayoutIndicator.App_Code;
using LayoutIndicator.Helpers;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.App_Code.Common;
using LayoutIndicator.Indicators;

namespace LayoutIndicator.App_Code.Forms
{

    public partial class SettingsForm : Form
    {
        internal LayoutIndicator.Forms.MainForm MainForm
        {
            get { return mainForm; }
            set { mainForm = value; }
        }
        LayoutIndicator.Forms.MainForm mainForm;
        /// <summary>
        /// Created in code by InitializeScreenFrameSideButtons rather than by InitializeComponent,
        /// together with the four side toggles below.
        /// </summary>
        private GroupBox screenFrameSidesGroupBox;
        private CheckBox screenFrameTopButton;
        private CheckBox screenFrameRightButton;
        private CheckBox screenFrameBottomButton;
        private CheckBox screenFrameLeftButton;
        LayoutSettingsForm currentLayoutSettingsForm;
        private bool devLogLoaded;
        /// <summary>
        /// Incremented when each DevLogFillAsync run starts. A run that resumes after an await and
        /// finds a different value stops writing, so an older, slower snapshot never mixes its
        /// lines into a newer one.
        /// </summary>
        private int devLogVersion;
        private int trayCheckVersion;

        private IContainer components;
        private Button SaveTaskbarTreeButton;
        private Button OpenLangControlButton;
        private Button testButton;
        private TableLayoutPanel tableLayoutPanel29;
        private TableLayoutPanel tableLayoutPanel19;
        private TableLayoutPanel tableLayoutPanel14;
        private TableLayoutPanel tableLayoutPanel11;
        private TableLayoutPanel tableLayoutPanel9;
        private Button cancelButton;
        private TrackBar trancparencyBar;
        private Label trancparencyNameLabel;
        private Label taskbarTrancparencyValue;
        private ColorDialog colorDialog;
        private TrackBar delayBar;
        private Label delayLabel;
        public Label debugLabel1;
        public NumericUpDown leftSpin1;
        public NumericUpDown topSpin1;
        public NumericUpDown topSpin2;
        public NumericUpDown leftSpin2;
        public Label debugLabel2;
        private CheckBox isUseAero;
        private RadioButton capsButton;
        private RadioButton numButton;
        private RadioButton scrollButton;
        private CheckBox isByKeyState;
        private Label rectSizeLabel;
        private TrackBar flySizeBar;
        private Label flySizeValue;
        private Button button1;
        private CheckBox isBySystray;
        private TabControl settingsTabControl;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private Label cursorIndicatorSizeLabel;
        private Label MPFlySizeLabel;
        private TrackBar MPFlySizeBar;
        private Label cursorTransparencyLabel;
        private Label MPTransparencyLabel;
        private TrackBar MPFlyTransparencyBar;
        private CheckBox isShowMPNum;
        private CheckBox isShowMPScroll;
        private CheckBox isShowMPKeyboardState;
        private CheckBox isShowMPCaps;
        private CheckBox isShowMPLabel;
        private CheckBox isShowMPFly;
        private CheckBox isShowCaretFly;
        private CheckBox isCheckUpdateOnStart;
        private RadioButton checkOnKeypressButton;
        private RadioButton checkOnTimerButton;
        private GroupBox layoutSourceGroupBox;
        private CheckBox isWriteLog;
        private TrackBar CursorXOffsetBar;
        private Label CursorXOffsetLabel;
        private TrackBar CursorYOffsetBar;
        private Label CursorYOffsetLabel;
        private GroupBox cursorIndicatorGroupBox;
        private Label label7;
        private Label label5;
        private Button ImportButton;
        private Button ExportButton;
        private OpenFileDialog openSettingsFileDialog;
        private SaveFileDialog saveSettingsFileDialog;
        private Button cursorLabelChooseFontButton;
        private FontDialog fontDialog;
        private RadioButton checkOnEventsButton;
        private TabPage tabPage4;
        private ListBox exclusionsListBox;
        private Button saveAppNameButton;
        private TextBox appNameEditBox;
        private Button DeleteAppNameButton;
        private ComboBox langChangeComboBox;
        private TabPage AboutTabPage;
        private GroupBox checkTypeGroupBox;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel3;
        private Label checkTypeInfoLabel;
        private TableLayoutPanel tableLayoutPanel4;
        private TabPage tabPage5;
        private CheckBox isChangeLabelOnCaps;
        private Label label9;
        private Label label10;
        private TrackBar SrceenLabelXOffsetBar;
        private TrackBar SrceenLabelYOffsetBar;
        private Label ScreenLabelYOffsetLabel;
        private Label ScreenLabelXOffsetLabel;
        private Button screenChooseFontButton;
        private RadioButton screenLabelButton;
        private CheckBox isShowFly;
        private RadioButton screenRectButton;
        private TrackBar flyTrancparencyBar;
        private Label flyTrancparencyValue;
        private Label screenIndicatorTransparencyLabel;
        private TableLayoutPanel tableLayoutPanel5;
        private TableLayoutPanel tableLayoutPanel6;
        private TableLayoutPanel tableLayoutPanel7;
        private TableLayoutPanel tableLayoutPanel8;
        private TableLayoutPanel tableLayoutPanelTaskbarSettings;
        private TableLayoutPanel tableLayoutPanel10;
        private TableLayoutPanel tableLayoutPanelMouseCaretFirstSettings;
        private TableLayoutPanel tableLayoutPanel12;
        private TableLayoutPanel tableLayoutPanel13;
        private TableLayoutPanel tableLayoutPanel15;
        private TableLayoutPanel tableLayoutPanel16;
        private TableLayoutPanel tableLayoutPanel17;
        private GroupBox screenLabelOffsetGroupBox;
        private TableLayoutPanel tableLayoutPanel18;
        private TableLayoutPanel tableLayoutPanelScreenIndicatorSettings;
        private TableLayoutPanel tableLayoutPanel20;
        private TableLayoutPanel tableLayoutPanel21;
        private PictureBox pbImage;
        private PictureBox pictureBox1;
        private TableLayoutPanel tableLayoutPanel22;
        private Label productLabel;
        private Label aboutTextLabel;
        private PictureBox pictureBox2;
        private TableLayoutPanel tableLayoutPanel23;
        private Label productRegisterLabel;
        private Label vipassanaLabel;
        private Label liSiteLabel;
        private Label telegramLabel;
        private Label galroTraSiteLabel;
        private TableLayoutPanel tableLayoutPanel24;
        private TableLayoutPanel tableLayoutPanel25;
        private Label aboutVipassanaLabel;
        private Label donateLabel;
        private Button settingsFromRegisterButton;
        private CheckBox offIfFullScreenCheckBox;
        private TableLayoutPanel tableLayoutPanel26;
        private Label telegramAuthorLabel;
        private Label stopListInfoLabel;
        private CheckBox excludePathCheckBox;
        private GroupBox caretIndicatorGroupBox;
        private TableLayoutPanel tableLayoutPanel27;
        private Label CaretYOffsetLabel;
        private TrackBar CaretYOffsetBar;
        private Label label2;
        private Label label3;
        private TrackBar CaretXOffsetBar;
        private Label CaretXOffsetLabel;
        private TableLayoutPanel tableLayoutPanel28;
        private Label caretTransparencyValueLabel;
        private TrackBar caretTransparencyBar;
        private Label caretTransparencyLabel;
        private TextBox caretTestTextBox;
        private Label caretSizeValueLabel;
        private TableLayoutPanel tableLayoutPanel35;
        private TrackBar caretSizeBar;
        private Label caretSizeLabel;
        private CheckBox isPaintTaskbar;
        private Button caretCommandButton;
        private TableLayoutPanel tableLayoutFlagSettings;
        private CheckBox isShowFlags;
        private Label flagSizeLabel;
        private TrackBar flagZoomBar;
        private Label flagZoomValueLabel;
        private TableLayoutPanel tableLayoutPanel38;
        private Button button2;
        private Button button3;
        private Label caretSClickLabel;
        private Label caretRClickLabel;
        private Label caretLClickLabel;
        private Label cursorAutoHideLabel;
        private TrackBar cursorAutoHideBar;
        private Label cursorAutoHideValueLabel;
        private Label caretAutoHideLabel;
        private TrackBar caretAutoHideBar;
        private Label caretAutoHideValueLabel;
        private Label arabicTranslatorAuthorLabel;
        private DataGridView layoutDataGrid;
        private Label tableLabel;
        private DataGridViewTextBoxColumn LayoutName;
        private DataGridViewTextBoxColumn PrimaryColor;
        private DataGridViewImageColumn Flag;
        private DataGridViewButtonColumn EditButton;
        private DataGridViewTextBoxColumn LastColumn;
        private TabPage DevTab;
        private TableLayoutPanel tableLayoutPanel2;
        public RichTextBox devlogBox;
        private Button devlogCopyButton;
        private FlowLayoutPanel flowLayoutPanel1;
        private Button devlogRefresButton;
        private FlowLayoutPanel flowLayoutPanel2;
        private Button checkFlatStyleButton;

        public SettingsForm()
        {
            // Must run before InitializeScreenFrameSideButtons, which uses the designer-created
            // tableLayoutPanel16, screenLabelOffsetGroupBox and
            // tableLayoutPanelScreenIndicatorSettings.
            InitializeComponent();
            InitializeScreenFrameSideButtons();
            // The filter uses the "description|pattern" form, so both the import and the export
            // dialogs show only .json files.
            openSettingsFileDialog.Filter = "Settings files(*.json)|*.json";
            saveSettingsFileDialog.Filter = "Settings files(*.json)|*.json";
            // The flat-style check and test buttons are kept only when MainForm.IsDev is set;
            // otherwise they stay hidden for the lifetime of this form.
            if (!LayoutIndicator.Forms.MainForm.IsDev)
            {
                checkFlatStyleButton.Visible = false;
                testButton.Visible = false;
            }
        }

        private void InitializeScreenFrameSideButtons()
        {
            // The group box holds a 3x3 grid with one toggle on each edge, arranged like a picture
            // of a screen frame.
            screenFrameSidesGroupBox = new GroupBox
            {
                Name = "screenFrameSidesGroupBox",
                Text = "Frame sides",
                Dock = DockStyle.Fill,
                Margin = new Padding(3),
                Padding = new Padding(8, 6, 8, 6)
            };

            TableLayoutPanel screenFrameSidesPanel = new TableLayoutPanel
            {
                Name = "screenFrameSidesPanel",
                ColumnCount = 3,
                RowCount = 3,
                Dock = DockStyle.Fill
            };
            // The outer columns are fixed at 72 px and the outer rows at 30 px. The middle column
            // and row take the remaining space, so the centre cell stays empty.
            screenFrameSidesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            screenFrameSidesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            screenFrameSidesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            screenFrameSidesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            screenFrameSidesPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            screenFrameSidesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            screenFrameTopButton = CreateScreenFrameSideButton("screenFrameTopButton", "Top");
            screenFrameRightButton = CreateScreenFrameSideButton("screenFrameRightButton", "Right");
            screenFrameBottomButton = CreateScreenFrameSideButton("screenFrameBottomButton", "Bottom");
            screenFrameLeftButton = CreateScreenFrameSideButton("screenFrameLeftButton", "Left");

            // Top and Bottom span all three columns. Left and Right sit in the outer cells of the
            // middle row, at (0,1) and (2,1).
            screenFrameSidesPanel.Controls.Add(screenFrameTopButton, 0, 0);
            screenFrameSidesPanel.SetColumnSpan(screenFrameTopButton, 3);
            screenFrameSidesPanel.Controls.Add(screenFrameRightButton, 2, 1);
            screenFrameSidesPanel.Controls.Add(screenFrameBottomButton, 0, 2);
            screenFrameSidesPanel.SetColumnSpan(screenFrameBottomButton, 3);
            screenFrameSidesPanel.Controls.Add(screenFrameLeftButton, 0, 1);
            screenFrameSidesGroupBox.Controls.Add(screenFrameSidesPanel);

            // Layout is suspended while the rows are rebuilt. The five absolute rows total
            // 31+46+150+85+101 = 413 px. The inserted 150 px row 2 takes the frame box, and the
            // label-offset group and indicator settings move down to rows 3 and 4.
            tableLayoutPanel16.SuspendLayout();
            tableLayoutPanel16.RowCount = 5;
            tableLayoutPanel16.RowStyles.Clear();
            tableLayoutPanel16.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            tableLayoutPanel16.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            tableLayoutPanel16.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            tableLayoutPanel16.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
            tableLayoutPanel16.RowStyles.Add(new RowStyle(SizeType.Absolute, 101));
            tableLayoutPanel16.SetRow(screenLabelOffsetGroupBox, 3);
            tableLayoutPanel16.SetRow(tableLayoutPanelScreenIndicatorSettings, 4);
            tableLayoutPanel16.Controls.Add(screenFrameSidesGroupBox, 0, 2);
            // Grows the panel by the same 150 px as the inserted row, so the panel has room for
            // the new row on top of its previous content.
            tableLayoutPanel16.Height += 150;
            // ResumeLayout(true) runs the pending layout at once, so the moved controls are placed
            // before the form is shown.
            tableLayoutPanel16.ResumeLayout(true);

        }

        private CheckBox CreateScreenFrameSideButton(string name, string text)
        {
            // With Appearance.Button the CheckBox acts as a toggle that stays pressed while
            // Checked. All four sides share one CheckedChanged handler, which receives the clicked
            // box as sender.
            var button = new CheckBox
            {
                Name = name,
                Text = text,
                Appearance = Appearance.Button,
                AutoSize = false,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.System,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(3)
            };
            button.CheckedChanged += screenFrameSideButton_CheckedChanged;
            return button;
        }

        #region "Language-specific"

        /// <summary>
        /// The URL is looked up by the control's Name, not its text, so the label's Name must match
        /// the key in labelLinkList. A null entry opens nothing; a non-null one is passed to
        /// Process.Start.
        /// </summary>
        public void gotoURLbyLabel(Control control)
        {
            string url = labelLinkList[control.Name];
            if (url != null)
                Process.Start(url);
        }


        /// <summary>
        /// Depth-first, pre-order search that also tests the container itself. If several controls
        /// share a name, the first one found in Controls order wins. Returns null when nothing
        /// matches.
        /// </summary>
        public static Control? FindControlRecursive(Control container, string name)
        {
            if (container.Name == name)
                return container;

            foreach (Control ctrl in container.Controls)
            {
                var found = FindControlRecursive(ctrl, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void setLocalizationText(Control item, string text)
        {
            // Routes the text change through MainForm.SafeInvoke. The two strings are a context
            // name and a source name passed along to it.
            LayoutIndicator.Forms.MainForm.SafeInvoke(this, () => Localization.setText(item, text), "SettingsForm.setLocalizationText", "SettingsForm");
        }

        public void LoadLocalizedStrings(System.Resources.ResourceManager resourceManager)
        {
            // Defers the work to the scheduler. The disposed check runs when the task executes,
            // because the window may have been closed while the task waited in the queue.
            LayoutIndicator.Forms.MainForm.Scheduler.Schedule(() =>
            {
                if (IsDisposed || Disposing)
                    return;

                ApplyLocalizedStrings(resourceManager);
            });
        }

        /// <summary>
        /// Runs with layout suspended so the many text changes cause one relayout. The finally
        /// block resumes layout even if a lookup or format call throws partway through.
        /// </summary>
        private void ApplyLocalizedStrings(System.Resources.ResourceManager resourceManager)
        {
            SuspendLayout();
            try
            {
                Text = resourceManager.GetString("settingWindowTitle");

                // Titles are assigned by position, so tab pages 0 through 4 must stay in this
                // order. A page after index 4 is not retitled here.
                settingsTabControl.TabPages[0].Text = resourceManager.GetString("settingTabNameMain");
                settingsTabControl.TabPages[1].Text = resourceManager.GetString("settingTabNameMouseAndCaret");
                settingsTabControl.TabPages[2].Text = resourceManager.GetString("settingTabNameScreenIndicator");
                settingsTabControl.TabPages[3].Text = resourceManager.GetString("settingTabNameExclusions");
                settingsTabControl.TabPages[4].Text = resourceManager.GetString("settingTabNameAbout");

                Control? item = FindControlRecursive(this, "productLabel");
                if (item != null)
                {
                    // string.Format throws on a null format, so a missing "productLabelRaw"
                    // resource ends the method early. Layout is still resumed by the finally
                    // block.
                    setLocalizationText(item, string.Format(resourceManager.GetString("productLabelRaw"), AssemblyUtility.AssemblyVersion));
                }

                var productRegisterLabelToRegister = resourceManager.GetString("productRegisterLabelToRegister");
                var productRegisterLabelToGuest = resourceManager.GetString("productRegisterLabelToGuest");

                // The is-pattern acts as a null check and names the result in one step. If the
                // label is absent, the registration text is skipped.
                if (FindControlRecursive(this, "productRegisterLabel") is Control label)
                {
                    if (Properties.Settings.Default.isRegister)
                    {
                        setLocalizationText(label, string.Format(productRegisterLabelToRegister, Properties.Settings.Default.ownerMail));
                    }
                    else
                    {
                        // Days left = TrialDayCount minus the days between startDate and now. Abs
                        // treats a future startDate like a past one. Example: with a count of 30
                        // and a start 10.4 days ago, 30 − 10.4 = 19.6, which rounds to 20.
                        // Math.Round uses banker's rounding, so 19.5 rounds to 20 and 18.5 to 18.
                        // The result goes negative once the trial period is over.
                        double daysLeft = Math.Round(LayoutIndicator.Forms.MainForm.TrialDayCount - Math.Abs((Properties.Settings.Default.startDate - DateTime.Now).TotalDays), 0);
                        setLocalizationText(label, string.Format(productRegisterLabelToGuest, daysLeft));
                    }
                }

                if (MainForm._systemTrayMenu != null)
                {
                    MainForm._systemTrayMenu.Icon.Text = resourceManager.GetString("appName");
                }


                // The right-to-left direction is applied only to these four settings panels, each
                // switched explicitly both ways so a change back to a left-to-right language is
                // undone.
                LayoutIndicator.Forms.MainForm.SafeInvoke(this, () =>
                {
                    if (Localization.isRightToLeft)
                    {
                        tableLayoutFlagSettings.RightToLeft = RightToLeft.Yes;
                        tableLayoutPanelScreenIndicatorSettings.RightToLeft = RightToLeft.Yes;
                        tableLayoutPanelMouseCaretFirstSettings.RightToLeft = RightToLeft.Yes;
                        tableLayoutPanelTaskbarSettings.RightToLeft = RightToLeft.Yes;
                    }
                    else
                    {
                        tableLayoutFlagSettings.RightToLeft = RightToLeft.No;
                        tableLayoutPanelScreenIndicatorSettings.RightToLeft = RightToLeft.No;
                        tableLayoutPanelMouseCaretFirstSettings.RightToLeft = RightToLeft.No;
                        tableLayoutPanelTaskbarSettings.RightToLeft = RightToLeft.No;
                    }
                }, "SettingsForm.LoadLocalizedStrings", "SettingsForm");

                // The resource string is formatted with a fixed credit text. A missing resource
                // throws in the same way as the product label does.
                var arabicTranslatorString  = resourceManager.GetString("arabicTranslatorLabel");
                if (FindControlRecursive(this, "arabicTranslatorAuthorLabel") is Control translatorLabel)
                {
                    setLocalizationText(translatorLabel, string.Format(arabicTranslatorString, "Sample Translator - translator@mail.example"));
                }

                // Per-control localization runs after the specific labels above, and refresh()
                // runs last while layout is still suspended.
                LayoutIndicator.Forms.MainForm.localizeControlOnForm(this);

                refresh();
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        private void SettingsForm_Load(object sender, EventArgs e)
        {
            // On first show, strings are applied synchronously rather than through the scheduler,
            // so the window opens already localized. Then the layout grid is filled.
            ApplyLocalizedStrings(LayoutIndicator.Forms.MainForm.StringsResourceManager);
            UpdateLayoutDataGrid();
        }

        /// <summary>
        /// Writes a Russian-language diagnostic report in sections: versions and paths, the cursor
        /// indicator, flag codes, per-screen label sizes and positions, layout names, the scheduler
        /// queue size and, optionally, the tray indicator read.
        /// </summary>
        private async Task DevLogFillAsync()
        {
            // Claims a new version number. Each check against devLogVersion after an await
            // abandons this run if another run has started or the form is closing.
            int version = ++devLogVersion;
            string os;
            try
            {
                os = await LayoutIndicator.Forms.MainForm.GetOSVersionAsync();
            }
            catch (Exception ex)
            {
                // A failed OS query becomes text in the report instead of an exception, so the
                // rest of the snapshot is still written.
                os = "Не удалось получить: " + ex.Message;
            }

            // Checked before anything is written: the OS query may finish after the form has
            // closed or after a newer run has begun.
            if (IsDisposed || Disposing || version != devLogVersion)
                return;

            WriteToDevLog(string.Format("Снимок диагностики: {0:O}", DateTime.Now));
            WriteToDevLog("Версия программы: " + LayoutIndicator.Forms.MainForm.getVersion() + "\nВерсия операционной системы: " + os);
            WriteToDevLog("");

            using Process currentProcess = Process.GetCurrentProcess();
            // The using declaration disposes the Process object when the method exits.
            // MainModule.FileName gives the running executable's full path.
            string appPath = currentProcess.MainModule.FileName;
            string registrationStatus = Properties.Settings.Default.isRegister ? "зарегистрировано" : "пробная версия";
            WriteToDevLog("Место установки: " + PathForDevLog(appPath));
            WriteToDevLog("Рабочая папка: " + PathForDevLog(FileHelper.dataPath));
            WriteToDevLog("Статус регистрации: " + registrationStatus);

            WriteToDevLog("");
            WriteToDevLog("Индикатор возле курсора");
            WriteToDevLog("");
            WriteToDevLog(MouseIndicator.GetDiagnostics());

            // The flag section is written synchronously in the middle of the report. Its
            // exceptions are caught inside, so a failure there does not stop the screen section.
            WritePersistedFlagDiagnostics();

            // The current layout's name, upper-cased, is the text measured on every screen, so the
            // sizes show what the screen label would need right now.
            string currentLayoutName = LayoutIndicator.Forms.MainForm.GetLayoutNameByIndex((uint)LayoutIndicator.Forms.MainForm.currentLayoutIndex);
            _ = Properties.Settings.Default.screenLabelFont;


            WriteToDevLog("");
            WriteToDevLog("Экраны");
            WriteToDevLog("");
            // Pairs each indicator form with its index, and that index also selects the screen, so
            // form i is reported against screen i.
            foreach (var item in LayoutIndicator.Forms.MainForm.screenLableColorFormList.Select((value, index) => new { value, index }))
            {
                var indicatorForm = item.value;
                var screen = SystemHelper.ScreenList()[item.index];

                WriteToDevLog(string.Format("#{0} left, top: {1}, {2}; width x height: {3}x{4}",
                    item.index, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height));

                int formWidth, formHeight;
                SizeF labelSize;
                // The form size is the measured string size truncated to whole pixels. Example: a
                // measured 57.8 x 21.3 becomes a 57x21 form, while the label line prints the
                // unrounded values.
                using (var g = indicatorForm.CreateGraphics()) {
                    labelSize = g.MeasureString(currentLayoutName.ToUpper(), Properties.Settings.Default.screenLabelFont);
                    formWidth = (int)labelSize.Width;
                    formHeight = (int)labelSize.Height;
                    g.Dispose();
                }
                WriteToDevLog($"  Размеры формы индикатора: {formWidth}x{formHeight}");
                WriteToDevLog(string.Format("  Размеры надписи: {0}x{1}", labelSize.Width, labelSize.Height));
                // The position comes from the same calculation used for the real screen label,
                // using the truncated size, so it matches where that label would be placed.
                Point point = ScreenIndicator.GetScreenLabelPosition(screen, formWidth, formHeight);

                WriteToDevLog("  Координаты формы: " + point.X + ", " + point.Y);
            }

            WriteToDevLog("");
            WriteToDevLog("Раскладки");
            WriteToDevLog("");
            LayoutSettingsStorage devLogLayoutStorage = LayoutIndicator.Forms.MainForm.EnsureLayoutSettingsStorage();
            // For each index, the system layout name is printed next to the name stored in
            // settings, so a mismatch between the two shows up line by line.
            for (int i = 0; i < SystemLanguage.List().Count; i++)
            {
                WriteToDevLog(string.Format("  {0}: '{1}' - системная", i, SystemLanguage.List()[i].LayoutName));
                var item = devLogLayoutStorage.GetByIndex((uint)i);
                WriteToDevLog(string.Format("  {0}: '{1}' - из настроек", i, item.layoutName));
            }


            WriteToDevLog("");
            // Shows how many tasks are waiting in the shared scheduler, the same queue that
            // LoadLocalizedStrings adds to.
            WriteToDevLog(string.Format("Очередь задач: {0}", LayoutIndicator.Forms.MainForm.Scheduler.TaskSize));
            WriteToDevLog("");

            // The tray-indicator read runs only when layout detection by the tray indicator is
            // enabled in settings.
            if (Properties.Settings.Default.isByTrayIndicator)
            {
                WriteToDevLog("UI Automation: чтение системного индикатора…");
                int layoutIndex;
                try {
                    // On failure, the message is written only if this run is still current. The
                    // run then ends, because the read is the last section.
                    layoutIndex = await SystrayWindowsIndicator.ReadLayoutIndexAsync();
                } catch (System.Exception ex) {
                    if (!IsDisposed && !Disposing && version == devLogVersion) {
                        WriteToDevLog("Ошибка чтения системного индикатора: " + ex.Message);
                    }
                    return;
                }

                // The UI Automation read may take a while, so the version and disposal are checked
                // again before writing.
                if (IsDisposed || Disposing || version != devLogVersion)
                    return;

                // A negative index means no layout was recognized. Element lookup and layout
                // lookup are reported separately, because the element can be found while the
                // layout still is not.
                string layoutFoundDescription = layoutIndex >= 0 ? "успех" : "провал";
                string elementFoundDescription = SystrayWindowsIndicator.IsAutomationElementFound ? "успех" : "провал";
                WriteToDevLog("Поиск элемента системного индикатора: " + elementFoundDescription);
                WriteToDevLog("Поиск раскладки по системному индикатору: " + layoutFoundDescription);
            }
        }

        /// <summary>
        /// Two independent try blocks: a failure in the live snapshot still lets the saved-XML
        /// section run, and each error is written with its full exception text, including the stack
        /// trace.
        /// </summary>
        private void WritePersistedFlagDiagnostics()
        {
            WriteToDevLog("Коды флагов всех раскладок (пустой код = автоматический выбор):");
            try
            {
                LayoutSettingsStorage storage = LayoutIndicator.Forms.MainForm.EnsureLayoutSettingsStorage();
                // For each system layout index, the stored settings are compared with the flag
                // actually loaded: the requested code, the resolved value and the loader's own
                // diagnostic text.
                for (uint i = 0; i < SystemLanguage.Count(); i++)
                {
                    LayoutSettings layout = storage.GetByIndex(i);
                    Flag loaded = FlagUnion.GetFlagByLangIndex(i);
                    WriteToDevLog(string.Format(
                        "  {0}: name='{1}'; code='{2}'; requested='{3}'; resolved='{4}'; {5}; disabled={6}; alternativeTextEnabled={7}; alternativeTextEmpty={8}",
                        i,
                        layout.layoutName,
                        layout.flagCode,
                        loaded.requestedCode,
                        loaded.hash,
                        loaded.diagnostic,
                        layout.isNoIndicator,
                        layout.isUseAlternativeText,
                        string.IsNullOrEmpty(layout.alternativeText)));
                }
            }
            catch (Exception ex)
            {
                WriteToDevLog("Ошибка снимка кодов флагов: " + ex);
            }

            WriteToDevLog("Сохранённые коды флагов в layoutSettingsList:");
            try
            {
                string raw = Properties.Settings.Default.layoutSettingsList;
                // An empty or whitespace-only XML value means no list has been saved. The three
                // older single flag-code settings are printed instead, and the method returns.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    WriteToDevLog("  XML пуст; старые настройки: '" + Properties.Settings.Default.flagCode1 + "', '" +
                        Properties.Settings.Default.flagCode2 + "', '" +
                        Properties.Settings.Default.flagCode3 + "'");
                    return;
                }

                // Parses the raw setting as the XML form of List<LayoutSettings> and prints each
                // saved index, name and code. These indexes can be checked against the live
                // indexes printed above.
                XmlSerializer serializer = new XmlSerializer(typeof(List<LayoutSettings>));
                using StringReader reader = new StringReader(raw);
                List<LayoutSettings> saved = (List<LayoutSettings>)serializer.Deserialize(reader);
                foreach (LayoutSettings layout in saved)
                {
                    WriteToDevLog(string.Format("  savedIndex={0}; name='{1}'; code='{2}'",
                        layout.layoutIndex,
                        layout.layoutName,
                        layout.flagCode));
                }
            }
            catch (Exception ex)
            {
                WriteToDevLog("Ошибка разбора сохранённых кодов флагов: " + ex);
            }
        }

        /// <summary>
        /// Each call reassigns the whole Text with a newline appended, so every line costs a copy
        /// of the log so far. Callers pass "" for blank separator lines.
        /// </summary>
        public void WriteToDevLog(string s)
        {
            devlogBox.Text += s + "\n";
        }

        #endregion
    }
}
