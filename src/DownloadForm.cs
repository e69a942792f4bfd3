/*
 * Defines the dialog that edits the customer code, customer id and URL template through data
 * binding and shows progress. While work runs, the inputs and the button are disabled. That
 * disabled button is also the signal the closing check uses to ask the user before closing.
 * ShowProgress can be called from any thread because it routes through InvokeIfRequired.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalteLin.Properties;

namespace CalteLin
{
    [ComVisible(false)]
    public class DownloadForm : Form
    {
        private DownloadSettings _Settings;
        private IContainer components;
        private Label label1;
        private TextBox _CustomerCodeText;
        private TextBox _CustomerIdText;
        private Label label2;
        private TextBox _UrlText;
        private Label label3;
        private Button _Button;
        private PictureBox _Picture;
        private Label _StatusLabel;

        public DownloadForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebinds the three text boxes to the new object, so edits flow back into the same
        /// DownloadSettings instance the service later reads and saves.
        /// </summary>
        public DownloadSettings Settings
        {
            get { return _Settings; }
            set
            {
                _Settings = value;
                _BindSettings(value, _CustomerCodeText, "CustomerCode");
                _BindSettings(value, _CustomerIdText, "CustomerId");
                _BindSettings(value, _UrlText, "UrlFormatString");
            }
        }

        private void _BindSettings(
            DownloadSettings settings, TextBox textBox,
            string settingsPropertyName)
        {
            // Clearing first lets Settings be assigned more than once; adding a second Text
            // binding to the same box without clearing would throw.
            textBox.DataBindings.Clear();
            textBox.DataBindings.Add("Text", settings, settingsPropertyName);
        }

        public void ShowProgress(string statusMessage, bool showSpinner = true)
        {
            InvokeIfRequired(() =>
                                 {
                                     _StatusLabel.Text = statusMessage;
                                     _Picture.Visible = showSpinner;
                                     // Inputs are enabled exactly when the spinner is hidden, so
                                     // the default call locks the form and a call with showSpinner
                                     // false unlocks it.
                                     _CustomerCodeText.Enabled = _CustomerIdText.Enabled = _UrlText.Enabled = _Button.Enabled = !showSpinner;
                                 });
        }

        public event EventHandler DownloadClicked;
        /// <summary>
        /// Invoke blocks the calling worker thread until the action has finished on the UI thread.
        /// </summary>
        public void InvokeIfRequired(Action act)
        {
            if (InvokeRequired)
            {
                Invoke(act);
                return;
            }

            act();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            _TestWhetherStillWorking(e);
            base.OnClosing(e);
        }

        private void _TestWhetherStillWorking(CancelEventArgs cancelEventArgs)
        {
            // An enabled button means no work is in progress, so the form closes without asking.
            if (_Button.Enabled)
            {
                return;
            }

            // Answering No sets Cancel and keeps the form open.
            cancelEventArgs.Cancel = MessageBox.Show(
                Resources.Still_Working_Dialog,
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation) == DialogResult.No;
        }

        private void _HandleButtonClick(object sender, EventArgs e)
        {
            if (DownloadClicked == null)
            {
                return;
            }

            DownloadClicked(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof (DownloadForm));
            this.label1 = new Label();
            this._CustomerCodeText = new TextBox();
            this._CustomerIdText = new TextBox();
            this.label2 = new Label();
            this._UrlText = new TextBox();
            this.label3 = new Label();
            this._Button = new Button();
            this._Picture = new PictureBox();
            this._StatusLabel = new Label();
            ((ISupportInitialize) this._Picture).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new Size(82, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Customer Code:";
            // 
            // _CustomerCodeText
            // 
            this._CustomerCodeText.Location = new Point(101, 10);
            this._CustomerCodeText.Name = "_CustomerCodeText";
            this._CustomerCodeText.Size = new Size(531, 20);
            this._CustomerCodeText.TabIndex = 1;
            // 
            // _CustomerIdText
            // 
            this._CustomerIdText.Location = new Point(101, 36);
            this._CustomerIdText.Name = "_CustomerIdText";
            this._CustomerIdText.Size = new Size(531, 20);
            this._CustomerIdText.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(13, 39);
            this.label2.Name = "label2";
            this.label2.Size = new Size(68, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Customer ID:";
            // 
            // _UrlText
            // 
            this._UrlText.Location = new Point(101, 62);
            this._UrlText.Name = "_UrlText";
            this._UrlText.Size = new Size(531, 20);
            this._UrlText.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 65);
            this.label3.Name = "label3";
            this.label3.Size = new Size(32, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "URL:";
            // 
            // _Button
            // 
            this._Button.Location = new Point(101, 110);
            this._Button.Name = "_Button";
            this._Button.Size = new Size(75, 23);
            this._Button.TabIndex = 7;
            this._Button.Text = "Download";
            this._Button.UseVisualStyleBackColor = true;
            this._Button.Click += this._HandleButtonClick;
            // 
            // _Picture
            // 
            this._Picture.BackColor = Color.Transparent;
            this._Picture.Image = Resources.progress_ring_smaller;
            this._Picture.Location = new Point(182, 108);
            this._Picture.Name = "_Picture";
            this._Picture.Size = new Size(37, 42);
            this._Picture.TabIndex = 8;
            this._Picture.TabStop = false;
            this._Picture.Visible = false;
            // 
            // _StatusLabel
            // 
            this._StatusLabel.AutoSize = true;
            this._StatusLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this._StatusLabel.ForeColor = SystemColors.HotTrack;
            this._StatusLabel.Location = new Point(98, 88);
            this._StatusLabel.Name = "_StatusLabel";
            this._StatusLabel.Size = new Size(59, 17);
            this._StatusLabel.TabIndex = 9;
            this._StatusLabel.Text = "Ready.";
            // 
            // DownloadForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(644, 150);
            this.Controls.Add(this._StatusLabel);
            this.Controls.Add(this._Button);
            this.Controls.Add(this._Picture);
            this.Controls.Add(this._UrlText);
            this.Controls.Add(this.label3);
            this.Controls.Add(this._CustomerIdText);
            this.Controls.Add(this.label2);
            this.Controls.Add(this._CustomerCodeText);
            this.Controls.Add(this.label1);
            this.Icon = (Icon) resources.GetObject("$this.Icon");
            this.Name = "DownloadForm";
            this.Text = "WELRATIX Parts Downloader";
            ((ISupportInitialize) this._Picture).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
