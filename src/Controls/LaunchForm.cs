/*
 * A fixed-size modal dialog that collects an apk path, a working directory and two yes/no options.
 * Its public properties read the controls' current state each time they are called, so they must
 * be read after ShowDialog returns and before the form is disposed. The form neither validates nor
 * trims the text it returns, and empty boxes come back as empty strings. The layout is built from
 * absolute pixel positions: two labelled text rows, two check boxes, then the buttons.
 */
using System.Windows.Forms;

namespace ApkLauncher.Controls
{
    /// <summary>
    /// Modal dialog of the ApkLauncher command. Connect reads the choices after ShowDialog returns
    /// OK and checks the paths itself.
    /// </summary>
    public class LaunchForm : Form
    {
        private readonly TextBox mtbxFilePath = new TextBox();
        private readonly TextBox mtbxWorkingDir = new TextBox();
        private readonly CheckBox mchkRunStartupProj = new CheckBox();
        private readonly CheckBox mchkDelayedDebuggerConnection = new CheckBox();

        public LaunchForm()
        {
            this.Text = "Launch apk";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(480, 170);

            // The rows start 30 pixels apart, at 12 and 42, and the check boxes follow at 72 and
            // 98.
            AddLabelled("Apk file:", mtbxFilePath, 12);
            AddLabelled("Working directory:", mtbxWorkingDir, 42);

            mchkRunStartupProj.Text = "Take both from the solution's startup project";
            mchkRunStartupProj.SetBounds(12, 72, 456, 22);
            mchkDelayedDebuggerConnection.Text = "Ask before attaching the debugger";
            mchkDelayedDebuggerConnection.SetBounds(12, 98, 456, 22);
            this.Controls.Add(mchkRunStartupProj);
            this.Controls.Add(mchkDelayedDebuggerConnection);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            // Cancel ends at 393 + 75 = 468, which is where the text boxes end (136 + 332) and 12
            // pixels short of the 480-wide client area.
            ok.SetBounds(312, 134, 75, 25);
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(393, 134, 75, 25);
            this.Controls.Add(ok);
            this.Controls.Add(cancel);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        /// <summary>
        /// Places a 120-wide label in the left column and the box at x = 136. The label sits 3
        /// pixels lower than the box so that its text lines up with the box's text.
        /// </summary>
        private void AddLabelled(string text, TextBox box, int top)
        {
            Label label = new Label { Text = text };
            label.SetBounds(12, top + 3, 120, 20);
            box.SetBounds(136, top, 332, 22);
            this.Controls.Add(label);
            this.Controls.Add(box);
        }

        /// <summary>
        /// The .apk to launch.
        /// </summary>
        public string FilePath { get { return mtbxFilePath.Text; } }

        /// <summary>
        /// The folder the build worked in; AndroidTemp/&lt;abi&gt;/ lies under it.
        /// </summary>
        public string WorkingDir { get { return mtbxWorkingDir.Text; } }

        /// <summary>
        /// This only reports the box's state; the form does not disable the path boxes when it is
        /// ticked.
        /// </summary>
        public bool RunStartupProj { get { return mchkRunStartupProj.Checked; } }

        public bool DelayedDebuggerConnection { get { return mchkDelayedDebuggerConnection.Checked; } }
    }
}
