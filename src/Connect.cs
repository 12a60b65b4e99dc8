using System;
using Microsoft.VisualStudio;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using System.Windows.Forms;
using ApkLauncher.External;
using System.IO;
using ApkLauncher.Internal; // for adb
using System.Collections.Generic;
using Microsoft.VisualStudio.VCProjectEngine;

using System.Diagnostics;
using System.Threading;

namespace ApkLauncher
{
    [Microsoft.VisualStudio.Shell.ProvideToolWindowAttribute(typeof(GdbConsoleWindow))]
    public partial class Connect: IDTExtensibility2, IDTCommandTarget
    {

        private Window toolWindow;
        private GdbConsoleWindow m_GdbConsoleWindow;
        private GdbConsole m_GdbConsole;
        private GdbClientConnection m_clientConnection;

        private string m_apkPath;
        private string m_workingDir;
        private bool m_DelayedDebuggerConnect;
        private Breakpoints m_breakpoints;

        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        private WindowEvents m_toolWindowEvents;


		/// <summary>
		/// The object for implementing an Add-in.
		/// </summary>
		public Connect()
		{
		}

		/// <summary>
		/// Called when the Add-in is being loaded: keeps the host and add-in objects, puts the two
		/// commands on the Tools menu and creates the GDB Console tool window.
		/// </summary>
		/// <param name='application'>Root object of the host application.</param>
		/// <param name='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param name='addInInst'>Object representing this Add-in.</param>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;

			AddToolsMenuCommand("ApkLauncher", "Launch an apk on a device and debug it with gdb");
			AddToolsMenuCommand("GDBConsole", "Show the GDB Console");

			if (toolWindow == null)
			{
				CreateGdbConsoleWindow();
			}
		}

		// Registers the named command "ApkLauncher.Connect.<name>" and puts it on the Tools menu,
		// unless an earlier load already did.
		private void AddToolsMenuCommand(string name, string tooltip)
		{
			Commands2 commands = (Commands2)_applicationObject.Commands;
			try
			{
				commands.Item(_addInInstance.ProgID + "." + name, -1);
				return;
			}
			catch (ArgumentException)
			{
				// Not registered yet.
			}

			object[] contextGUIDS = new object[] { };
			Command command = commands.AddNamedCommand2(_addInInstance, name, name, tooltip, true, 59, ref contextGUIDS,
				(int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
				(int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);

			var menuBar = ((Microsoft.VisualStudio.CommandBars.CommandBars)_applicationObject.CommandBars)["MenuBar"];
			var toolsPopup = (Microsoft.VisualStudio.CommandBars.CommandBarPopup)menuBar.Controls["Tools"];
			command.AddControl(toolsPopup.CommandBar, 1);
		}

		private void CreateGdbConsoleWindow()
		{
			var site = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)_applicationObject;
			var uiShell = (Microsoft.VisualStudio.Shell.Interop.IVsUIShell)new Microsoft.VisualStudio.Shell.ServiceProvider(site)
				.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsUIShell));

			m_GdbConsoleWindow = new GdbConsoleWindow();
			m_GdbConsole = (GdbConsole)m_GdbConsoleWindow.Content;

			Guid noGuid = Guid.Empty;
			Guid persistenceSlot = typeof(GdbConsoleWindow).GUID;
			Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame frame;
			ErrorHandler.ThrowOnFailure(uiShell.CreateToolWindow((uint)Microsoft.VisualStudio.Shell.Interop.__VSCREATETOOLWIN.CTW_fInitNew, 0,
				m_GdbConsoleWindow, ref noGuid, ref persistenceSlot, ref noGuid, site, m_GdbConsoleWindow.Caption, null, out frame));
			toolWindow = Microsoft.VisualStudio.Shell.VsShellUtilities.GetWindowObject(frame);

			// Kept in a field: the host only raises events while their object is referenced.
			m_toolWindowEvents = _applicationObject.Events.get_WindowEvents(toolWindow);
			m_toolWindowEvents.WindowActivated += delegate(Window gotFocus, Window lostFocus)
			{
				if (gotFocus == toolWindow)
				{
					m_GdbConsole.SafeOnFrameSelected();
				}
			};
		}

		/// <summary>
		/// Called when the Add-in is being unloaded.
		/// </summary>
		/// <param name='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <remarks>
		/// This method is called when the Add-in is being unloaded. Allows Add-in to
		/// perform cleanup for any resources it is holding (e.g. references).
		/// </remarks>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
		{
		}

		/// <summary>
		/// Called when the Add-in is being installed or updated.
		/// </summary>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <remarks>
		/// This method is called when the Add-in is being installed or updated. Allows for
		/// determination of the Add-in installation mode and extending any other internal structures.
		/// </remarks>
		/// <seealso class='IDTExtensibility2' />
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>
		/// Called after the host application has completed loading the Add-in, this indicates that the Add-in is now loaded.
		/// </summary>
		/// <remarks>
		/// Called after the host application has completed loading the Add-in,
		/// this indicates that the Add-in is now loaded.
		/// </remarks>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}

		/// <summary>
		/// Called when the Add-in is being unloaded.
		/// </summary>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <remarks>
		/// This method is called when the Add-in is being unloaded. Allows Add-in to
		/// perform cleanup before it is finalised.
		/// </remarks>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

		/// <summary>
		/// Queries the status of the command in Visual Studio.
		/// <para>Called when the Add-in command's availability status is needed.</para>
		/// </summary>
		/// <param name='commandName'>Name of the command being queried.</param>
		/// <param name='neededText'>Text that is needed for the command.</param>
		/// <param name='status'>The state of the command in the user interface.</param>
		/// <param name='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='IDTCommandTarget' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Only the plain availability query is answered; requests for command text leave
			// status untouched so the host keeps its defaults.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "ApkLauncher.Connect.ApkLauncher")
				{
                    // Both commands are always enabled, whether or not a solution is open;
                    // DisplayLaunchForm reports a missing solution itself.
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
                if (commandName == "ApkLauncher.Connect.GDBConsole")
                {
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
            }
        }

		/// <summary>
		/// Executes the command.
		/// <para>Called when the Add-in command is executed.</para>
		/// </summary>
		/// <param name='commandName'>Name of the command to execute.</param>
		/// <param name='executeOption'>Describes how the command should be run.</param>
		/// <param name='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param name='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param name='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			handled = false;
			// Only the default execute option is handled; any other option leaves handled false so
			// the host can route the command elsewhere.
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "ApkLauncher.Connect.ApkLauncher")
				{
					DisplayLaunchForm();
					handled = true;
					return;
				}
                if (commandName == "ApkLauncher.Connect.GDBConsole")
                {
                    ShowGdbConsole();
                    handled = true;
                    return;
                }
            }
		}

		/// <summary>
		/// Depth-first search by UniqueName through solution folders. Returns null when no project
		/// or nested subproject matches, so callers must test the result.
		/// </summary>
		private Project FindProject(Project RootProject, string uniqueName)
		{
			// First look into the item of the roots project
            if (RootProject.UniqueName == uniqueName)
                return RootProject;

            // If thats not the one we look at the subprojects
			foreach (ProjectItem item in RootProject.ProjectItems)
			{
				// Solution folders show up as project items whose SubProject is the nested
				// project; items without a SubProject are ordinary files and are skipped.
				if (item.SubProject != null && item.SubProject.UniqueName == uniqueName)
				{
					return item.SubProject;	
				}
                // Check if there are nested projects
				if (item.SubProject != null)
				{
					// Recursion covers folders inside folders; the first match found wins and
					// stops the walk.
					Project foundProject = this.FindProject(item.SubProject, uniqueName);
					if (foundProject != null)
					{
						return foundProject;
					}
				}
			}
			return null;
		}

        // Shows the launch form and disables interaction with the main window until it is removed again
        private void DisplayLaunchForm()
        {       
            // The using block disposes the modal form even when validation below returns early.
            using(ApkLauncher.Controls.LaunchForm f = new ApkLauncher.Controls.LaunchForm())
            {
                if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string filePath = f.FilePath;
                    string workingDir = f.WorkingDir;

                    // Cleared on every launch so breakpoints are only replayed when the startup
                    // project path is taken below.
                    m_breakpoints = null;

                    // Auto detect 
                    if (f.RunStartupProj)
                    {
                        string errorString = "";

                        Solution solution = _applicationObject.Solution;
                        EnvDTE.Debugger debugger = _applicationObject.Debugger;
                        // Captured on the UI thread here; InstalledPackage later reads it from a
                        // worker thread.
                        m_breakpoints = debugger.Breakpoints;

                        // First check if there is a solution open
                        if (solution.FullName != "")
                        {
                            // Relative paths of the startup project are resolved against the
                            // solution directory.
                            string solutionDirectory = Path.GetDirectoryName(solution.FullName);

                            // Get Startup project
                            string StartupProject = (string)((Array)solution.SolutionBuild.StartupProjects).GetValue(0);

                            // Get Config name used to build thing
                            SolutionConfiguration config = solution.SolutionBuild.ActiveConfiguration;
                            // The name is used as a key into the VC project's Configurations
                            // collection, so it must match exactly, including the platform part.
                            string ConfigName = config.Name + "|" + ((SolutionConfiguration2)config).PlatformName; // Of the form Debug|x64

                            // Test they can actually find the Startup project and get the 
                            Projects projects = solution.Projects;
                            // Stays null when no root project or nested project carries the
                            // startup project's unique name, which leads to the error message.
                            Project WantedProject = null;
                            foreach (Project RootProject in projects)
                            {
                                WantedProject = FindProject(RootProject, StartupProject);
                                if (WantedProject != null)
                                {
                                    break;
                                }
                            }

                            if (WantedProject != null)
                            {
                                // The cast assumes the startup project is a Visual C++ project;
                                // any other project type throws here.
                                VCProject vsProject = (VCProject)WantedProject.Object;
                                VCConfiguration vcConfig = (VCConfiguration)((IVCCollection)vsProject.Configurations).Item(ConfigName);
                                // TargetName is read through the evaluated ConfigurationGeneral
                                // rule so macros are already expanded, e.g. "MyGame" gives
                                // "MyGame.apk".
                                string TargetName= (((IVCRulePropertyStorage)vcConfig.Rules.Item("ConfigurationGeneral")).GetEvaluatedPropertyValue("TargetName"));
                                string APKName = TargetName + ".apk";

                                // StartupProject is a path relative to the solution, e.g.
                                // "Game\\Game.vcxproj" under "C:\\Sln" gives a working directory
                                // of "C:\\Sln\\Game".
                                workingDir = (Path.GetFullPath(Path.Combine(solutionDirectory, Path.GetDirectoryName(StartupProject))));

                                Configuration conf = WantedProject.ConfigurationManager.ActiveConfiguration;

                                // If no OutputPath property exists the package path falls back to
                                // just the file name, which then fails the File.Exists check
                                // below.
                                string OutputPath = "";
                                foreach (Property p in conf.Properties)
                                {
                                    if (p.Name == "OutputPath")
                                    {
                                        OutputPath = (string)p.Value;
                                    }                               
                                }

                                filePath = Path.Combine(OutputPath, APKName);
                            }
                            else
                            {
                                errorString =  string.Format("Could not find StartupUp Project: {0}", StartupProject);
                            }
                        }
                        else
                        {
                            errorString = "No solution could be found. Please open a solution";
                        }
                        // An empty string means no error, so any non-empty message aborts before
                        // the path checks.
                        if (errorString != "")
                        {
                            MessageBox.Show(errorString);
                            return;
                        }
                    }

                    // workingDir
                    if (workingDir == "" || !Directory.Exists(workingDir))
                    {
                        MessageBox.Show(string.Format("Could not find the working directory \"{0}\" of the StartUp project", workingDir));
                        return;
                    }
                    m_workingDir = workingDir;

                    //filePath
                    if (filePath == "" || !File.Exists(filePath))
                    {
                        MessageBox.Show(string.Format("Could not find the apk file {0}", filePath));
                        return;
                    }
                    m_apkPath = filePath;

                    m_DelayedDebuggerConnect = f.DelayedDebuggerConnection;

                    // The rest of the flow runs in callbacks: adb reset, then device listing, then
                    // install, then gdb launch. Each step only starts the next when it succeeds.
                    AdbFacade.AdbResetServerAsync(AdbServerReset);
                }
            }
        }

        /// <summary>
        /// Runs after the adb server reset, so device querying starts against a fresh server.
        /// </summary>
        private void AdbServerReset()
        {
            m_GdbConsole.SafeOutputTextLn("===================================================");
            m_GdbConsole.SafeOutputTextLn("Selecting Device to run apk on");
            try
            {
                // The call only queues work; failures while listing come back through GotDevices'
                // exception argument, and this catch only covers queuing itself.
                AndroidDevice.GetConnectedDevicesAsync(GotDevices);
            }
            catch
            {
                m_GdbConsole.SafeOutputTextLn("Error when querying connected devices. Ensure that at lest one devices is avaiable with adb devices.");
            }
        }

        // Called by a different thread with the devices once it has finished searching
        private void GotDevices(List<AndroidDevice> devices, Exception CauseWhyFailed)
        {
            // A failure, a null list and an empty list are reported separately, and each ends the
            // launch without installing.
            if (CauseWhyFailed != null)
            {
                m_GdbConsole.SafeOutputTextLn(string.Format("Error when querying devices: {0}", CauseWhyFailed));
            }
            else
            {
                if (devices == null)
                {
                    m_GdbConsole.SafeOutputTextLn("No devices were returned something went wrong when querying adb");
                }
                else
                {
                    if (devices.Count == 0)
                    {
                        m_GdbConsole.SafeOutputTextLn("No devices connected please ensure an Android device is connected and available to adb.");
                    }
                    else
                    {
                        // With a single device no picker is shown; if the picker is cancelled the
                        // first device is still used.
                        AndroidDevice selectedDevice = devices[0];
                        if (devices.Count > 1)
                        {
                            // Asked the user to pick a device
                            using (ApkLauncher.Controls.DevicePicker f = new ApkLauncher.Controls.DevicePicker())
                            {
                                foreach (var d in devices)
                                {
                                    f.AddItem(d);
                                }
                                if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    selectedDevice = (AndroidDevice)f.GetSelected();
                                }
                            }
                        }

                        // The manifest file name depends on the package architecture, so the
                        // architecture must be read before the manifest is parsed.
                        // Runs on a thread-pool thread, so a failure is reported here rather than
                        // thrown out of it.
                        string arch;
                        try
                        {
                            arch = AaptFacade.AaptGetApkArch(m_apkPath);
                        }
                        catch (InvalidOperationException e)
                        {
                            m_GdbConsole.SafeOutputTextLn("ERROR: " + e.Message);
                            return;
                        }
                        string manifestFile = HelpfulFunctions.GetApkManifestFile(arch);

                        string manifestPath = Path.Combine(m_workingDir, manifestFile);
                        AndroidActivity currentActivity = null;
                        try
                        {
                            currentActivity = AndroidActivity.CreateActivityFromManifest(manifestPath, arch);
                        }
                        catch
                        {
                            m_GdbConsole.SafeOutputTextLn("Unable to parse apk Manifest.");
                            // Without a parsed activity there is no package name to install or
                            // launch, so the flow stops here.
                            return;
                        }      
              
                        m_GdbConsole.SafeOutputTextLn(string.Format("Installing apk on {0}.", selectedDevice));
                        try
                        {
                            currentActivity.InstallPackageAsync(selectedDevice, m_apkPath, m_workingDir, InstalledPackage);
                        }
                        catch
                        {
                            m_GdbConsole.SafeOutputTextLn("Error triggering package install.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from the thread pool once installation finishes, with the activity or with the
        /// exception that InstallPackage threw.
        /// </summary>
        private void InstalledPackage(InstalledAndroidActivity activity, Exception CauseWhyFailed)
        {
            if (CauseWhyFailed != null)
            {
                m_GdbConsole.SafeOutputTextLn(string.Format("Error when installing package: {0}", CauseWhyFailed));
            }
            else
            {
                if (activity == null)
                {
                    m_GdbConsole.SafeOutputTextLn("Was not able to install package on the device.");
                }
                else
                {
                    m_GdbConsole.SafeOutputTextLn("Launching GDBServer.");

                    // A missing bin folder or manifest throws; on this thread-pool thread it is
                    // reported here rather than thrown out of it.
                    GdbServerConnection gdbServer;
                    try
                    {
                        gdbServer = GdbServerConnection.runGdbServerConnection(activity,
                            m_apkPath,
                            m_workingDir,
                            DebuggerConstants.GdbPort,
                            true,
                            m_DelayedDebuggerConnect);
                    }
                    catch (Exception e)
                    {
                        m_GdbConsole.SafeOutputTextLn("ERROR: " + e.Message);
                        m_GdbConsole.SafeOutputTextLn("Was not able to launch Gdb Server Connection. Please try again.");
                        return;
                    }

                    if (gdbServer == null)
                    {
                        m_GdbConsole.SafeOutputTextLn("Was not able to launch Gdb Server Connection. Please try again.");
                    }
                    else
                    {                  
                        DataReceivedEventHandler outputHandle = new DataReceivedEventHandler(DebugOutput);
                        DataReceivedEventHandler errorHandle = new DataReceivedEventHandler(DebugError);

                        // Passed to the gdb client as "-x <path>" so it runs the init script the
                        // server connection produced; quoted, as the working folder may hold spaces.
                        string InitPath = string.Format("-x \"{0}\"", gdbServer.getGdbInitPath());
                        try
                        {
                            m_clientConnection = GdbClientConnection.runGdbClientConnection(gdbServer, InitPath, outputHandle, errorHandle);
                        }
                        catch (GdbClientConfigurationException e)
                        {
                            gdbServer.Dispose();
                            m_GdbConsole.SafeOutputTextLn("ERROR: " + e.Message);
                            m_GdbConsole.SafeOutputTextLn("Error launching gdb client.");
                            return;
                        }
                        catch
                        {                         
                            gdbServer.Dispose();
                            m_GdbConsole.SafeOutputTextLn("Error launching gdb client.");
                            return;
                        }

                        // The console needs the client before the breakpoints below are sent
                        // through it.
                        m_GdbConsole.ClientConnection = m_clientConnection;

                        // Short pause before breakpoints are sent to the freshly started client.
                        System.Threading.Thread.Sleep(200);

                        // Set the existing state of the breakpoint
                        if (m_breakpoints != null && m_breakpoints.Count > 0)
                        {
                            m_GdbConsole.SafeOutputTextLn("Setting existing Breakpoints.");

                            foreach (EnvDTE.Breakpoint bp in m_breakpoints)
                            {
                                // Only the bare file name is sent, so breakpoints in equally named
                                // files in different directories resolve the same way.
                                string filename = Path.GetFileName(bp.File);
                                int line = bp.FileLine;
                                m_GdbConsole.ClientConnection.SetBreakpoint(filename, line);
                            }
                        }

                        m_GdbConsole.SafeOutputTextLn("Apk ready to debug.");
                    }                   
                }
            }
        }
     

        // We have to be careful not to set the output strings thread safe style
        // since there is no reason to waste all out awesome threads on waits..
        // We dont need to do a dispatching task since it will be handled internaly
        private void DebugOutput(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the redirected stream; empty lines are dropped as well.
            if(e.Data != null)
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    m_GdbConsole.SafeOutputTextLn(e.Data);
                }
            }
        }

        private void DebugError(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    m_GdbConsole.SafeOutputTextLn(e.Data);
                }
            }
        }

        private void ShowGdbConsole()
        {
            toolWindow.Visible = true;
        }
    }
}
