using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ST200Updater
{
    /// <summary>
    /// Dialog for picking a file. OK and Cancel close it with their DialogResult, and Enter and
    /// Escape press them.
    /// </summary>
    public class FrmScegliFile : Form
    {
        internal ListBox ListaFiles;

        internal Button BtnOk;

        internal Button BtnAnnulla;

        private System.ComponentModel.IContainer components = null;

        public FrmScegliFile()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ListaFiles = new ListBox();
            this.BtnOk = new Button();
            this.BtnAnnulla = new Button();
            this.SuspendLayout();
            this.ListaFiles.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.ListaFiles.IntegralHeight = false;
            this.ListaFiles.Location = new Point(12, 12);
            this.ListaFiles.Name = "ListaFiles";
            this.ListaFiles.Size = new Size(460, 200);
            this.ListaFiles.TabIndex = 0;
            this.BtnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.BtnOk.DialogResult = DialogResult.OK;
            this.BtnOk.Location = new Point(316, 220);
            this.BtnOk.Name = "BtnOk";
            this.BtnOk.Size = new Size(75, 30);
            this.BtnOk.TabIndex = 1;
            this.BtnOk.Text = "OK";
            this.BtnOk.UseVisualStyleBackColor = true;
            this.BtnAnnulla.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.BtnAnnulla.DialogResult = DialogResult.Cancel;
            this.BtnAnnulla.Location = new Point(397, 220);
            this.BtnAnnulla.Name = "BtnAnnulla";
            this.BtnAnnulla.Size = new Size(75, 30);
            this.BtnAnnulla.TabIndex = 2;
            this.BtnAnnulla.Text = "Cancel";
            this.BtnAnnulla.UseVisualStyleBackColor = true;
            this.AcceptButton = this.BtnOk;
            this.CancelButton = this.BtnAnnulla;
            this.ClientSize = new Size(484, 262);
            this.Controls.Add(this.BtnAnnulla);
            this.Controls.Add(this.BtnOk);
            this.Controls.Add(this.ListaFiles);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(FrmScegliFile);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Choose file to load";
            this.ResumeLayout(false);
        }
    }
}
