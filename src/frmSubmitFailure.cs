using System.Drawing;
using System.Windows.Forms;

namespace elmeLor
{
    /// <summary>
    /// A modal message about a failure, closed with its button.
    /// </summary>
    public class frmSubmitFailure : frmSubmitting
    {
        public frmSubmitFailure()
        {
            ClientSize = new Size(480, 130);
            Padding = new Padding(0, 0, 0, 40);
            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.SetBounds(200, 92, 80, 28);
            btnOK.DialogResult = DialogResult.OK;
            AcceptButton = btnOK;
            Controls.Add(btnOK);
            btnOK.BringToFront();
        }
    }
}
