using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// A small modeless progress window for the publishers' export loops. WinForms,
    /// not WPF, so the publishers also run under Mono.
    /// </summary>
    internal class ExportProgressWindow : Form
    {
        private readonly ProgressBar _bar;
        private readonly Label _label;

        internal ExportProgressWindow(string title, int total)
        {
            Text = title;
            // No close box: the export runs to its end either way.
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 64);
            // Maximum is kept at least 1, so an empty batch (total 0) still builds a valid bar.
            _bar = new ProgressBar { Left = 10, Top = 10, Width = 400, Height = 18, Maximum = Math.Max(1, total) };
            _label = new Label { Left = 10, Top = 36, Width = 400, AutoEllipsis = true };
            Controls.Add(_bar);
            Controls.Add(_label);
        }

        /// <summary>
        /// Hides Form.Show so that showing the window also paints it at once.
        /// </summary>
        internal new void Show()
        {
            base.Show();
            Pump();
        }

        internal void Update(int done, int total, string name)
        {
            _bar.Maximum = Math.Max(1, total);
            // Value is clamped to Maximum, which a ProgressBar requires; done 5 with total 3 shows
            // a full bar.
            _bar.Value = Math.Min(done, _bar.Maximum);
            _label.Text = name;
            Pump();
        }

        internal void Finish()
        {
            Close();
            Dispose();
        }

        // Revit's thread is busy exporting and won't pump messages: paint now.
        private void Pump()
        {
            Refresh();
            Application.DoEvents();
        }
    }
}
