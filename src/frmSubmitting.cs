using System.Drawing;
using System.Windows.Forms;

namespace elmeLor
{
    /// <summary>
    /// Shown while a status or the document goes to the server.
    /// </summary>
    public class frmSubmitting : Form
    {
        private readonly Label lblStatus = new Label();

        public frmSubmitting()
        {
            Text = "ixsaLia Pro Client";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 90);
            ControlBox = false;
            TopMost = true;
            ShowInTaskbar = false;
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Font = new Font(FontFamily.GenericSansSerif, 10F);
            Controls.Add(lblStatus);
        }

        public string Status
        {
            get { return lblStatus.Text; }
            set { lblStatus.Text = value; }
        }

        /// <summary>
        /// The form is shown from a thread with no message loop, so the pending window events
        /// are handled here for the text to be painted.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            Application.DoEvents();
        }

        /// <summary>
        /// Likewise the window only goes from the screen once the events of its closing are handled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                Application.DoEvents();
            }
        }
    }
}
