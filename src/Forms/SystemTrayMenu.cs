/*
 * Builds the program's tray icon and its context menu, and keeps the menu text in step with the
 * current language. The constructor first wires each item's click and adds the items in menu
 * order. It then creates the icon from SystrayIcon's bitmap and only then fills in the text,
 * because refreshLocalizedStrings writes to the static systrayIcon field, which must already be
 * set. OpenSettings is static and is shared by the settings item and the icon's double click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using LayoutIndicator.App_Code.Forms;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Properties;

namespace LayoutIndicator.Forms
{
    /// <summary>
    /// The tray icon and its menu: settings, advanced settings, registration while the program
    /// is not registered, and exit. A double click on the icon opens the settings.
    /// </summary>
    public class SystemTrayMenu
    {
        /// <summary>
        /// The one tray icon of the program; SystrayIcon recolours it.
        /// </summary>
        public static NotifyIcon systrayIcon;

        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Each item's Name also serves as its key in the strings resource, because
        /// refreshLocalizedStrings looks up the item's text by that name.
        /// </summary>
        private readonly ToolStripMenuItem settingsItem = new ToolStripMenuItem { Name = "menuSettings" };
        private readonly ToolStripMenuItem advancesSettingsItem = new ToolStripMenuItem { Name = "menuAdvancesSettings" };
        private readonly ToolStripMenuItem registerItem = new ToolStripMenuItem { Name = "menuRegister" };
        private readonly ToolStripMenuItem exitItem = new ToolStripMenuItem { Name = "menuExit" };

        public NotifyIcon Icon
        {
            get { return systrayIcon; }
        }

        public SystemTrayMenu()
        {
            settingsItem.Click += (sender, e) => OpenSettings();
            advancesSettingsItem.Click += (sender, e) => new AdvancesSettingsForm().Show();
            registerItem.Click += (sender, e) =>
            {
                MainForm.isRegisterFormShowByMenu = true;
                new RegisterForm().Show();
            };
            exitItem.Click += (sender, e) => MainForm.closeApplication();
            menu.Items.AddRange(new ToolStripItem[] { settingsItem, advancesSettingsItem, registerItem, new ToolStripSeparator(), exitItem });

            IntPtr iconHandle = SystrayIcon.IconBitmap.GetHicon();
            // Clone gives the NotifyIcon its own Icon, so disposing the wrapper around the
            // bitmap's handle at the end of this block leaves the tray icon usable.
            using (var icon = System.Drawing.Icon.FromHandle(iconHandle))
            {
                systrayIcon = new NotifyIcon
                {
                    Icon = (Icon)icon.Clone(),
                    ContextMenuStrip = menu,
                    Visible = true
                };
            }
            systrayIcon.DoubleClick += (sender, e) => OpenSettings();
            refreshLocalizedStrings();
        }

        /// <summary>
        /// Shows the one settings window, making it first if it does not exist yet.
        /// </summary>
        public static void OpenSettings()
        {
            // A form closed after Show is disposed, so a disposed instance is replaced just like a
            // missing one.
            if (MainForm._settingsForm == null || MainForm._settingsForm.IsDisposed)
                MainForm._settingsForm = new SettingsForm { MainForm = MainForm.mainForm() };
            MainForm._settingsForm.Show();
            MainForm._settingsForm.Activate();
        }

        public void refreshLocalizedStrings()
        {
            var strings = MainForm.StringsResourceManager;
            foreach (ToolStripItem item in menu.Items)
            {
                // The separator has no Name, so its text is left empty, but it still gets the
                // right-to-left setting.
                if (!string.IsNullOrEmpty(item.Name))
                    item.Text = strings.GetString(item.Name);
                item.RightToLeft = Localization.isRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            }
            registerItem.Visible = !Settings.Default.isRegister;
            systrayIcon.Text = strings.GetString("appName");
        }

        public void Remove()
        {
            // The icon is hidden and then disposed, and clearing the static field makes Icon
            // return null from then on.
            systrayIcon.Visible = false;
            systrayIcon.Dispose();
            systrayIcon = null;
        }
    }
}
