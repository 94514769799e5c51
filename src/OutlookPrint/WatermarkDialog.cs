/*
 * Lets a user edit watermark settings kept through Reg. The Load handler reads each stored value
 * into its control, falling back to a default, and the Apply button writes them back under the
 * same keys. While the center-on-page box is checked, both offset fields are disabled, at load and
 * on every toggle. Scope only picks the window title, so it has to be set before the form is shown
 * for the title to match.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace OutlookPrint
{
    public class WatermarkDialog : Form
    {
        /// <summary>
        /// Affects nothing but the wording of the window title.
        /// </summary>
        public enum WatermarkScope
        {
            Main, // ie Main printing watermark
            ExtraCopies
        }

        private static readonly NLog.Logger log = Logging.Log;

        public WatermarkScope Scope { get; set; }
        public int SelectedTab { get; set; } = 0;
        public WatermarkDialog()
        {
            log.Info("WatermarkDialog() constructor called");
            InitializeComponent();

            // Setting the minimum and maximum to the designed size stops the user from resizing
            // the dialog.
            this.MaximumSize = this.MinimumSize = this.Size;
            // No caller can have set Scope yet, so it still holds its default Main and this title
            // always reads "main printing". The Load handler builds the title again once Scope has
            // been assigned.
            this.Text = "Watermark Settings for " + (Scope == WatermarkScope.Main ? "main printing" : "extra copies");
        }

        private void WatermarkDialog_Load(object sender, EventArgs e)
        {
            try
            {
                log.Info("WatermarkDialog_Load() called");
                this.Text = "Watermark Settings for " + (Scope == WatermarkScope.Main ? "main printing" : "extra copies");
                watermarkText.Focus();

                watermarkText.Text = Reg.GetString("WatermarkText", "");
                // Opacity keeps NumericUpDown's default 0–100 range and rotation is capped at 360.
                // A stored value outside its range, such as opacity 150, throws here, and the
                // catch leaves this control and every later one at its designer value.
                OpacityValue.Value = Reg.GetInt("WatermarkOpacity", 70);
                OrientationValue.Value = Reg.GetInt("WatermarkOrientation", 315);
                // A stored size that is a list entry is selected; any other stands as typed text.
                FontSize.Text = Reg.GetInt("WatermarkFontsize", 72).ToString();
                YOffset.Value = Reg.GetInt("WatermarkOffsetX", 200);      // 200pts default from top
                XOffset.Value = Reg.GetInt("WatermarkOffsetY", 400);      // 400pts default from left
                centerOnPage.Checked = Reg.GetString("WatermarkCenterOnPage", "Y") == "Y";
                if (centerOnPage.Checked)
                {
                    YOffset.Enabled = XOffset.Enabled = false; // might seem backwards - because PDFs rotate counterclockwise, to convert from user view (portait) to pdf view (landscape) we swap these
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception in WatermarkDialog_Load");
                MessageBox.Show("Error loading watermark settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                log.Info("okButton_Click() called");
                Reg.SetString("WatermarkText", watermarkText.Text);
                Reg.SetInt("WatermarkOpacity", (int)OpacityValue.Value);
                Reg.SetInt("WatermarkOrientation", (int)OrientationValue.Value);
                // int.Parse throws on blank or non-numeric font text such as "12pt". The keys
                // written above stay saved, while the keys below keep their earlier stored values.
                Reg.SetInt("WatermarkFontsize", int.Parse(FontSize.Text));
                Reg.SetInt("WatermarkOffsetX", (int)YOffset.Value);
                Reg.SetInt("WatermarkOffsetY", (int)XOffset.Value);
                Reg.SetString("WatermarkCenterOnPage", centerOnPage.Checked ? "Y" : "N");
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception in okButton_Click");
                MessageBox.Show("Error saving watermark settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void centerOnPage_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Runs on every toggle, so the offsets can be edited only while centering is off.
                YOffset.Enabled = XOffset.Enabled = !centerOnPage.Checked;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception in centerOnPage_CheckedChanged");
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(WatermarkDialog));
            okButton = new Button();
            cancelButton = new Button();
            label1 = new Label();
            watermarkText = new TextBox();
            label2 = new Label();
            OpacityValue = new NumericUpDown();
            label3 = new Label();
            OrientationValue = new NumericUpDown();
            label4 = new Label();
            panel1 = new Panel();
            centerOnPage = new CheckBox();
            label9 = new Label();
            FontSize = new ComboBox();
            label8 = new Label();
            XOffset = new NumericUpDown();
            label7 = new Label();
            YOffset = new NumericUpDown();
            label6 = new Label();
            ((ISupportInitialize)OpacityValue).BeginInit();
            ((ISupportInitialize)OrientationValue).BeginInit();
            panel1.SuspendLayout();
            ((ISupportInitialize)XOffset).BeginInit();
            ((ISupportInitialize)YOffset).BeginInit();
            SuspendLayout();
            // 
            // okButton
            // 
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new System.Drawing.Point(12, 211);
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(75, 23);
            okButton.TabIndex = 18;
            okButton.Text = "Apply";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new EventHandler(okButton_Click);
            // 
            // cancelButton
            // 
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new System.Drawing.Point(259, 206);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(75, 23);
            cancelButton.TabIndex = 20;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(63, 13);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(89, 13);
            label1.TabIndex = 2;
            label1.Text = "Watermark Text :";
            // 
            // watermarkText
            // 
            watermarkText.Location = new System.Drawing.Point(156, 9);
            watermarkText.MaxLength = 15;
            watermarkText.Name = "watermarkText";
            watermarkText.Size = new System.Drawing.Size(176, 20);
            watermarkText.TabIndex = 3;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(14, 50);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(136, 13);
            label2.TabIndex = 4;
            label2.Text = "Opacity % (100%=darkest) :";
            // 
            // OpacityValue
            // 
            OpacityValue.Location = new System.Drawing.Point(156, 47);
            OpacityValue.Name = "OpacityValue";
            OpacityValue.Size = new System.Drawing.Size(74, 20);
            OpacityValue.TabIndex = 5;
            OpacityValue.Value = new decimal(new int[] { 70, 0, 0, 0 });
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(21, 76);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(130, 13);
            label3.TabIndex = 13;
            label3.Text = "Rotation (0-360 degrees) :";
            // 
            // OrientationValue
            // 
            OrientationValue.Location = new System.Drawing.Point(156, 73);
            OrientationValue.Maximum = new decimal(new int[] { 360, 0, 0, 0 });
            OrientationValue.Name = "OrientationValue";
            OrientationValue.Size = new System.Drawing.Size(74, 20);
            OrientationValue.TabIndex = 7;
            OrientationValue.Value = new decimal(new int[] { 270, 0, 0, 0 });
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(57, 103);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(94, 13);
            label4.TabIndex = 15;
            label4.Text = "Font Size (points) :";
            // 
            // panel1
            // 
            panel1.Controls.Add(centerOnPage);
            panel1.Controls.Add(label9);
            panel1.Controls.Add(FontSize);
            panel1.Controls.Add(label8);
            panel1.Controls.Add(XOffset);
            panel1.Controls.Add(label7);
            panel1.Controls.Add(YOffset);
            panel1.Controls.Add(label6);
            panel1.Controls.Add(cancelButton);
            panel1.Location = new System.Drawing.Point(2, 3);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(350, 241);
            panel1.TabIndex = 19;
            // 
            // centerOnPage
            // 
            centerOnPage.AutoSize = true;
            centerOnPage.Location = new System.Drawing.Point(154, 126);
            centerOnPage.Name = "centerOnPage";
            centerOnPage.Size = new System.Drawing.Size(15, 14);
            centerOnPage.TabIndex = 24;
            centerOnPage.UseVisualStyleBackColor = true;
            centerOnPage.CheckedChanged += new EventHandler(centerOnPage_CheckedChanged);
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(61, 126);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(86, 13);
            label9.TabIndex = 23;
            label9.Text = "Center on page :";
            // 
            // FontSize
            // 
            FontSize.FormattingEnabled = true;
            FontSize.Items.AddRange(new object[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "22", "24", "26", "28", "36", "48", "72", "120", "192" });
            FontSize.Location = new System.Drawing.Point(154, 96);
            FontSize.Name = "FontSize";
            FontSize.Size = new System.Drawing.Size(74, 21);
            FontSize.TabIndex = 22;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(153, 28);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(150, 13);
            label8.TabIndex = 20;
            label8.Text = "(leave blank for no watermark)";
            // 
            // XOffset
            // 
            XOffset.Location = new System.Drawing.Point(154, 176);
            XOffset.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            XOffset.Name = "XOffset";
            XOffset.Size = new System.Drawing.Size(74, 20);
            XOffset.TabIndex = 14;
            XOffset.Value = new decimal(new int[] { 200, 0, 0, 0 });
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(22, 179);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(128, 13);
            label7.TabIndex = 21;
            label7.Text = "Horizontal Offset (points) :";
            // 
            // YOffset
            // 
            YOffset.Location = new System.Drawing.Point(154, 149);
            YOffset.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            YOffset.Name = "YOffset";
            YOffset.Size = new System.Drawing.Size(74, 20);
            YOffset.TabIndex = 12;
            YOffset.Value = new decimal(new int[] { 400, 0, 0, 0 });
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(33, 152);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(116, 13);
            label6.TabIndex = 20;
            label6.Text = "Vertical Offset (points) :";
            // 
            // WatermarkDialog
            // 
            AcceptButton = okButton;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(354, 249);
            Controls.Add(label4);
            Controls.Add(OrientationValue);
            Controls.Add(label3);
            Controls.Add(OpacityValue);
            Controls.Add(label2);
            Controls.Add(watermarkText);
            Controls.Add(label1);
            Controls.Add(okButton);
            Controls.Add(panel1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "WatermarkDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Watermark Settings";
            Load += new EventHandler(WatermarkDialog_Load);
            ((ISupportInitialize)OpacityValue).EndInit();
            ((ISupportInitialize)OrientationValue).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((ISupportInitialize)XOffset).EndInit();
            ((ISupportInitialize)YOffset).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private Button okButton;
        private Button cancelButton;
        private Label label1;
        private TextBox watermarkText;
        private Label label2;
        private NumericUpDown OpacityValue;
        private Label label3;
        private NumericUpDown OrientationValue;
        private Label label4;
        private Panel panel1;
        private NumericUpDown XOffset;
        private Label label7;
        private NumericUpDown YOffset;
        private Label label6;
        private Label label8;
        private ComboBox FontSize;
        private CheckBox centerOnPage;
        private Label label9;
    }
}
