/*
 * Gives the user a way to stop a list translation that is under way. The dialog has a fixed size
 * and one button, whose Click handler is wired in InitializeComponent. That handler calls
 * StopTranlation on the ExtentionForm given to the constructor and then closes the dialog.
 */
using System;
using System.Windows.Forms;

namespace ExtentionHelper
{
    #region PUBLIC CLASS TranslatiionForm : Form

    /// <summary>
    /// Shown while the browser sends list translations. Its one button stops them through the
    /// ExtentionForm that opened it.
    /// </summary>
    public class TranslatiionForm : System.Windows.Forms.Form
    {
        #region -- Constructors --

        public TranslatiionForm(ExtentionForm owner)
        {
            fExtentionForm = owner;
            InitializeComponent();
        }
        #endregion -- Constructors --

        private void buttonStop_Click(object sender, EventArgs e)
        {
            // The owner is told to stop before Close ends this dialog, so the stop is issued
            // whatever closing does.
            fExtentionForm.StopTranlation();
            this.Close();
        }

        #region -- dispose, attributes, et al --
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.buttonStop = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // buttonStop
            this.buttonStop.Location = new System.Drawing.Point(90, 20);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(100, 30);
            this.buttonStop.TabIndex = 0;
            this.buttonStop.Text = "翻訳を中止";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // TranslatiionForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(280, 70);
            this.Controls.Add(this.buttonStop);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TranslatiionForm";
            this.Text = "リスト翻訳中";
            this.ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private Button buttonStop;
        /// <summary>
        /// Set once by the constructor and never changed afterwards.
        /// </summary>
        ExtentionForm fExtentionForm;
        #endregion
    }
    #endregion PUBLIC CLASS TranslatiionForm : Form ----
}
