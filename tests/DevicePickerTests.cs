/*
 * Drives DevicePicker without a user by showing it modally and clicking its accept button from the
 * Shown event. Because Shown fires after Load, a chosen index replaces the first item that OnLoad
 * selects by default. GetSelected is read after ShowDialog returns OK but before the dialog is
 * disposed.
 */
using System.Linq;
using System.Windows.Forms;
using ApkLauncher.Controls;
using Xunit;

namespace ApkLauncher.Tests
{
    public class DevicePickerTests
    {
        // Shows the picker as Connect does and presses OK once it is up, after choosing an item if asked.
        private static object Pick(int? choose)
        {
            using (var picker = new DevicePicker())
            {
                picker.AddItem("Device - Acme One (emu1)");
                picker.AddItem("Device - Acme Two (emu2)");
                picker.Shown += delegate
                {
                    if (choose.HasValue)
                        picker.Controls.OfType<ListBox>().Single().SelectedIndex = choose.Value;
                    picker.AcceptButton.PerformClick();
                };
                Assert.Equal(DialogResult.OK, picker.ShowDialog());
                return picker.GetSelected();
            }
        }

        [Fact]
        public void GetSelected_IsTheFirstDeviceUnlessAnotherWasChosen()
        {
            Assert.Equal("Device - Acme One (emu1)", Pick(null));
            Assert.Equal("Device - Acme Two (emu2)", Pick(1));
        }
    }
}
