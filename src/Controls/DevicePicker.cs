/*
 * A fixed-size modal dialog that offers a list of items and reports which one the user chose.
 * Callers fill the list with AddItem before calling ShowDialog, then read GetSelected once it
 * returns. OK, Enter and a double-click on the list all close the dialog with OK, while Cancel and
 * Escape close it with Cancel. When no items were added, nothing gets selected and GetSelected
 * returns null.
 */
using System;
using System.Windows.Forms;

namespace ApkLauncher.Controls
{
    /// <summary>
    /// Lets the user pick one of several connected devices; each is shown by its ToString.
    /// </summary>
    public class DevicePicker : Form
    {
        private readonly ListBox mlstDevices = new ListBox();

        public DevicePicker()
        {
            this.Text = "Select a device";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(360, 200);

            // The list spans 12 to 348, and the Cancel button ends at 273 + 75 = 348, so both keep
            // a 12-pixel margin inside the 360-wide client area.
            mlstDevices.SetBounds(12, 12, 336, 140);
            // Setting DialogResult on a modal form closes it, so a double-click accepts the
            // current item just as OK does.
            mlstDevices.DoubleClick += delegate { this.DialogResult = DialogResult.OK; };
            this.Controls.Add(mlstDevices);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            ok.SetBounds(192, 164, 75, 25);
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(273, 164, 75, 25);
            this.Controls.Add(ok);
            this.Controls.Add(cancel);
            // Enter presses OK and Escape presses Cancel.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        public void AddItem(object item)
        {
            mlstDevices.Items.Add(item);
        }

        public object GetSelected()
        {
            return mlstDevices.SelectedItem;
        }

        // The first device is selected when the dialog opens, so OK always returns one.
        protected override void OnLoad(EventArgs e)
        {
            if (mlstDevices.SelectedIndex < 0 && mlstDevices.Items.Count > 0)
            {
                mlstDevices.SelectedIndex = 0;
            }
            // The default selection is made before base.OnLoad raises Load, so Load handlers
            // already see it.
            base.OnLoad(e);
        }
    }
}
