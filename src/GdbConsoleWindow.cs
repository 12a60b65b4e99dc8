namespace ApkLauncher
{
	using System;
	using System.ComponentModel.Design;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	using System.Windows.Controls;
	using System.Windows.Interop;

    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    using VSConstants = Microsoft.VisualStudio.VSConstants;

	/// <summary>
	/// This class implements the tool window exposed by this package and hosts a user control.
	///
	/// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
	/// usually implemented by the package implementer.
	///
	/// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
	/// implementation of the IVsWindowPane interface.
	/// </summary>
    [Guid("8051b853-75f1-4753-aa5a-affc10667a85")]
	public class GdbConsoleWindow : ToolWindowPane
	{
        private GdbConsole control = null;

        /// <summary>
        /// The base is given no service provider.
        /// </summary>
        public GdbConsoleWindow()
            : base(null)
        {
            // Set the window title.
            this.Caption = "GDB Console";
            // Set the image that will appear on the tab of the window frame
            // when docked with an other window
            // The resource ID correspond to the one defined in the resx file
            // while the Index is the offset in the bitmap strip. Each image in
            // the strip being 16x16.
            this.BitmapResourceID = 301;
            // Image index into the bitmap strip named by BitmapResourceID; each image is 16x16, so
            // index 1 is the second one.
            this.BitmapIndex = 1;

            control = new GdbConsole();
            // The pane content is the WPF control itself, which holds all console state for the
            // window's lifetime.
            this.Content = control;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
        }
	}
}
