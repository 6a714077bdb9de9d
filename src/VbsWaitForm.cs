/*
 * Shows a small tool window with one centred line of text, which callers replace through
 * SetMessage. With ControlBox off, the title bar has no close button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SAPMassUploader
{
    /// <summary>Небольшое окно ожидания с одной строкой текста (пока Recorder формирует VBS).</summary>
    public class VbsWaitForm : Form
    {
        private readonly Label lblMessage;

        public VbsWaitForm()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 70);
            BackColor = Color.FromArgb(236, 243, 252);
            Text = Localization.Get("FormTitle");
            lblMessage = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10F)
            };
            Controls.Add(lblMessage);
        }

        public void SetMessage(string text)
        {
            // Only the label text changes; showing and closing the form is left to the caller.
            lblMessage.Text = text;
        }
    }
}
