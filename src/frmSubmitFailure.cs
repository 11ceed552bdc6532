using System.Drawing;
using System.Windows.Forms;

namespace elmeLor
{
    /// <summary>
    /// A modal message about a failure, closed with its button.
    /// </summary>
    public class frmSubmitFailure : Form
    {
        private readonly Label lblStatus = new Label();

        public frmSubmitFailure()
        {
            Text = "ixsaLia Pro Client";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 120);
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            lblStatus.SetBounds(10, 10, 400, 60);
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Font = new Font(FontFamily.GenericSansSerif, 10F);
            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.SetBounds(170, 80, 80, 28);
            btnOK.DialogResult = DialogResult.OK;
            AcceptButton = btnOK;
            Controls.Add(lblStatus);
            Controls.Add(btnOK);
        }

        public string Status
        {
            get { return lblStatus.Text; }
            set { lblStatus.Text = value; }
        }
    }
}
