using System.Threading;

namespace elmeLor
{
    /// <summary>
    /// Shows the outcome of a submission: for TimeDelay milliseconds when it is above 0, else
    /// until it is closed.
    /// </summary>
    public class frmSubmitStatus : frmSubmitting
    {
        public int TimeDelay { get; set; }

        public override void Refresh()
        {
            base.Refresh();
            if (TimeDelay > 0)
            {
                Thread.Sleep(TimeDelay);
            }
        }
    }
}
