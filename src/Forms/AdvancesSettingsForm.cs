/*
 * Shows a fixed list of boolean settings in a two-column grid, with a read-only localized name
 * beside a True/False combo box, and writes each choice back to Settings.Default as soon as it is
 * picked. Rows are built in the order of settingsList, so the change handler turns the current row
 * index back into a setting name. Most rows are stored and saved directly. The reset row instead
 * restores all defaults and refreshes an open settings form. The Corsair row first tries to
 * connect to the keyboard and sets the combo back to False when that fails.
 */
using App_Code.Corsair.CorsairLib;
using App_Code.Corsair.CorsairSDK;
using LayoutIndicator.Helpers;
using LayoutIndicator.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace LayoutIndicator.Forms
{
    public class AdvancesSettingsForm : Form
    {
        private IContainer components;
        private DataGridView dataGridView;
        private TableLayoutPanel tableLayoutPanel1;
        private Button cancelButton;

        private static ResourceManager StringsResourceManager() { return MainForm.StringsResourceManager; }
        /// <summary>
        /// Each name is both the resource key for the row label and the key into Settings.Default;
        /// this order is the row order, which ComboBox_SelectedIndexChanged relies on.
        /// </summary>
        List<string> settingsList = new List<string> { "isShowCaretByDoubleClick", "isSaveRegistrationCode", "isHideByWin", "isHideByCtrl", "isCorsairSupport", "isResetSettings" };

        public AdvancesSettingsForm()
        {
            // InitializeComponent must run first, because InitializeDataGridView adds columns to
            // the grid it creates.
            InitializeComponent();
            InitializeDataGridView();
            Text = StringsResourceManager().GetString("advancesSettingsTitle");
            // The button's Name, "cancelButton", doubles as its resource key.
            cancelButton.Text = StringsResourceManager().GetString(cancelButton.Name);
        }

        /// <summary>
        /// For example, visible columns of 250 and 120 pixels give a form 439 pixels wide.
        /// </summary>
        private void AdvancesSettings_Load(object sender, EventArgs e)
        {
            // Summed by hand: Mono's GetColumnsWidth answers 0 whatever the filter.
            int width = dataGridView.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).Sum(column => column.Width);
            // The form width follows the total width of the visible columns.
            Width = width + 69;
        }
        private void InitializeDataGridView()
        {

            DataGridViewTextBoxColumn settingNameColumn = new DataGridViewTextBoxColumn
            {
                HeaderText = StringsResourceManager().GetString("advancesSettingsColumnName"),
                ReadOnly = true,
            };

            dataGridView.Columns.Add(settingNameColumn);

            DataGridViewComboBoxColumn settingValueColumn = new DataGridViewComboBoxColumn();
            settingValueColumn.HeaderText = StringsResourceManager().GetString("advancesSettingsColumnValue");
            // The items are the strings "True" and "False", matching bool.ToString, so stored
            // booleans appear as the selected item and can be read back with bool.Parse.
            settingValueColumn.Items.AddRange("True", "False");

            dataGridView.Columns.Add(settingValueColumn);

            foreach (string settingName in settingsList)
            {
                DataGridViewRow row = new DataGridViewRow();
                row.Cells.Add(new DataGridViewTextBoxCell { Value = MainForm.StringsResourceManager.GetString(settingName)});
                
                var comboBoxCell = new DataGridViewComboBoxCell(); 
                comboBoxCell.Items.AddRange("True", "False");
                try
                {
                    // If the indexer throws, for a name with no matching setting, the cell is left
                    // without a value.
                    comboBoxCell.Value = Settings.Default[settingName].ToString();
                }
                catch
                {
                }
                
                row.Cells.Add(comboBoxCell);
                dataGridView.Rows.Add(row);
            }

            // Replaces the designer's Fill mode so each column takes the width of its content,
            // which the Load handler then sums.
            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            dataGridView.EditingControlShowing += DataGridView_EditingControlShowing;
        }
        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void DataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is ComboBox combo)
            {
                // The grid reuses one editing control across cells, so the handler is removed
                // before it is added, which keeps it from being attached more than once.
                combo.SelectedIndexChanged -= ComboBox_SelectedIndexChanged;
                combo.SelectedIndexChanged += ComboBox_SelectedIndexChanged;
            }
        }
        
        private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;
            // The reused editing box can fire with no item selected; bool.Parse then fails in the
            // try below, and nothing is stored.
            string selectedValue = comboBox.SelectedItem?.ToString();

            // Users cannot add or delete rows, so this index still matches a position in
            // settingsList.
            int rowSelectedIndex = dataGridView.CurrentCell.RowIndex;
            string settingsName = settingsList[rowSelectedIndex];

            try
            {
                // The reset row acts only on True and returns without storing its own value.
                if (settingsName == "isResetSettings")
                {
                    if (bool.Parse(selectedValue))
                    {
                        Settings.Default.Reset();
                        Settings.Default.Save();
                        if (MainForm._settingsForm != null)
                        {
                            // Lets an already open settings form save and refresh against the
                            // reset values.
                            MainForm._settingsForm.SaveAndRefresh(true);
                        }

                        MessageBox.Show("Settings reset", "Result", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    return;
                }

                object settingsValue = Properties.Settings.Default[settingsName];

                if (settingsName == "isCorsairSupport")
                {
                    if (bool.Parse(selectedValue))
                    {
                        // The keyboard object is created once and kept on MainForm, so later
                        // toggles reuse it.
                        CorsairApi.CopyDllToDataDir();
                        if (MainForm.corsairKeyboard == null)
                        {
                            MainForm.corsairKeyboard = new CorsairKeyboard();
                        }

                        MainForm.corsairKeyboard.Connect(() =>
                        {
                            try // test connection
                            {
                                // Reading the keyboard id serves as the connection test; only when
                                // it succeeds is the setting set to true and
                                // IndicationManager.ForceUpdateAll called.
                                MainForm.corsairKeyboard.loadKeyboardId();
                                Settings.Default[settingsName] = bool.Parse(selectedValue);
                                IndicationManager.ForceUpdateAll();
                            }
                            catch (Exception)
                            {
                                log("Ошибка при обращении к клавиатуре CorsairKeyboard");
                                MessageBox.Show("Device not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                selectedValue = "False";
                                // Index 1 is "False"; changing the index raises
                                // SelectedIndexChanged, so this handler runs again and takes its
                                // False path.
                                comboBox.SelectedIndex = 1;
                            }

                        }, () => // On error
                        {
                            MessageBox.Show("Error on connect", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            comboBox.SelectedIndex = 1;
                            selectedValue = "False";
                        });
                    }
                    else
                    {
                        // Choosing False disconnects only if a keyboard object was created
                        // earlier.
                        if (MainForm.corsairKeyboard != null)
                        {
                            log($"MainForm.corsairKeyboard: { MainForm.corsairKeyboard}");
                            MainForm.corsairKeyboard.Disconnect();
                        }
                    }
                }

                // For the Corsair row this stores whatever selectedValue holds now; the connect
                // callbacks set it to "False", which only shows here if they ran before Connect
                // returned.
                Settings.Default[settingsName] = bool.Parse(selectedValue);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // Failures, including bool.Parse on a missing selection, are logged and not
                // rethrown.
                log("ComboBox_SelectedIndexChanged " + ex.Message + "; " + ex.StackTrace);
            }
        }

        private void dataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid fills the top row of a one-column table, about 87 percent of the height, and
        /// the close button fills the bottom row; as the form's CancelButton with
        /// DialogResult.Cancel, the button also answers the Esc key.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AdvancesSettingsForm));
            this.dataGridView = new DataGridView();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.cancelButton = new Button();
            ((ISupportInitialize)(this.dataGridView)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridView
            // 
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView.BackgroundColor = SystemColors.Control;
            this.dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.Dock = DockStyle.Fill;
            this.dataGridView.Location = new Point(3, 3);
            this.dataGridView.MultiSelect = false;
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.dataGridView.ShowEditingIcon = false;
            this.dataGridView.Size = new Size(672, 349);
            this.dataGridView.TabIndex = 0;
            this.dataGridView.CellContentClick += new DataGridViewCellEventHandler(this.dataGridView_CellContentClick);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.dataGridView, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.cancelButton, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 87.0098F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 12.9902F));
            this.tableLayoutPanel1.Size = new Size(678, 408);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Dock = DockStyle.Fill;
            this.cancelButton.FlatStyle = FlatStyle.System;
            this.cancelButton.Font = new Font("Segoe UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.cancelButton.Location = new Point(3, 358);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(672, 47);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Close";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.closeButton_Click);
            // 
            // AdvancesSettingsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(678, 408);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "AdvancesSettingsForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Advances settings";
            this.Load += new EventHandler(this.AdvancesSettings_Load);
            ((ISupportInitialize)(this.dataGridView)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Sends messages to MainForm.Log tagged with this form's name.
        /// </summary>
        public static Action<string> log = new Action<string>(text =>
        {
            MainForm.Log(text, "AdvancesSettingsForm");
        });
    }
}
