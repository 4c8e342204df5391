using System;
using System.Windows.Forms;

namespace TorlaTro
{
    public partial class MainForm : Form
    {
        internal WindowDuplicator duplicator = new WindowDuplicator();

        public MainForm()
        {
            InitializeComponent();
        }

        private void recordButton_Click(object sender, EventArgs e)
        {
            // The preview is presented into this panel, and its height decides the preview's scale.
            duplicator.Hwnd = previewPanel.Handle;
            duplicator.previewSize = new SharpDX.Size2(previewPanel.Width, previewPanel.Height);
            duplicator.startRecording();
        }

        private void pauseButton_Click(object sender, EventArgs e)
        {
            duplicator.isPausedRecording = !duplicator.isPausedRecording;
            pauseButton.Text = duplicator.isPausedRecording ? "Resume" : "Pause";
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            duplicator.stopRecording();
            // stopVid clears isPausedRecording, so a stop while paused starts the next recording
            // unpaused.
            pauseButton.Text = "Pause";
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            duplicator.Dispose();
        }
    }
}
