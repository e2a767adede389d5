/*
 * Installs or removes a Visual Studio toolbox tab of .NET components through DTE automation. Main
 * waits until no devenv process is running, then calls InstallOnVs for two DTE ProgIDs. Each call
 * creates an automation instance, removes any tab named by args[1], and adds a fresh tab with that
 * name. With -i it fills the tab from the assembly paths in args[2] onward; with -u it deletes the
 * tab again. It then quits the instance. The static fields dte, toolBox, tab and tabName are set
 * by InstallOnVs and read by the helpers, so those helpers work only after it has set them.
 */
using System;
using System.IO;
using System.Threading;
using EnvDTE;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using Thread = System.Threading.Thread;
using Process = System.Diagnostics.Process;
namespace velraZo
{
	class Setup
	{
		static EnvDTE.DTE dte;
		static EnvDTE.ToolBoxTab tab=null;
		static EnvDTE.ToolBox toolBox;
		static string tabName = "Selromex Labs UI";

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				if (CheckVSClosed())
				{
					// If a ProgID is not registered, InstallOnVs returns without creating
					// anything, so only the installed versions are touched.
					InstallOnVs("VisualStudio.DTE.7", args);
					InstallOnVs("VisualStudio.DTE.7.1", args);
				}
			}
			catch
			{
				// After any failure, the automation instance is quit if one was created, and
				// errors from quitting are ignored.
				try
				{
					if (dte != null)
					{
						dte.Quit();
						dte = null;
					}
				}
				catch
				{
				}
			}
		}

		static void InstallOnVs(string progId, string[] args)
		{
			Type dteType = Type.GetTypeFromProgID(progId);
			if (dteType == null)
				return;
			dte = (EnvDTE.DTE)Activator.CreateInstance(dteType);
			Console.WriteLine("Getting ToolBox...");

			EnvDTE.Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
			toolBox = (ToolBox)window.Object;
			try
			{
				// A missing args[1] throws an index exception, which is caught and ends this
				// version's work early.
				tabName = args[1];
			}
			catch
			{
				Console.WriteLine("Error: unable to get tab name");
				return;
			}

			//delete old ToolBox
			foreach (ToolBoxTab existingTab in toolBox.ToolBoxTabs)
			{
				// The match ignores case under the invariant culture, and only the first matching
				// tab is deleted.
				if (string.Compare(existingTab.Name, tabName, true, CultureInfo.InvariantCulture) == 0)
				{
					existingTab.Delete();
					break;
				}
			}

			// The tab is created for every mode, so with -u it is added here and then removed by
			// DeleteToolBox.
			tab = toolBox.ToolBoxTabs.Add(tabName);
			if (args.GetLength(0) >= 2)
			{
				switch (args[0])
				{
					case "-i":
						{
							Console.WriteLine("Installing " );
							Thread.Sleep(100);

							tabActivate();

							for (int i = 2; i < args.GetLength(0); i++)
							{
								AddToToolBox(args[i]);
							}							
							break;
						}
					case "-u" :
						{
							Console.WriteLine("Uninstalling");
							try
							{
								tabName = args[1];
							}
							catch
							{
								Console.WriteLine("Error: unable to get tab name");
							}
							Console.WriteLine(tabName);
							Thread.Sleep(100);
							DeleteToolBox();
							break;
						}
					default :
						{
							Console.WriteLine("Error: usage is -i (installing) or -u uninstalling, tab name, assemblies full path");
							break;
						}
				}
			}
			else
			{
				Console.WriteLine("Parameters are -i(install)/-u(uninstall), tab name, assemblies full paths");
			}
			dte.Quit();
			dte = null;
		}	

		static void AddToToolBox(string assemblyfullpath)
		{
			try
			{
				FileInfo file = new FileInfo(assemblyfullpath);
				if (file.Exists)
				{
					// Paths that do not exist are skipped without a message.
					tab.ToolBoxItems.Add(tabName, assemblyfullpath, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		static void tabActivate()
		{
			// Each step has its own try, so one failure does not stop the others; Item(1) fails on
			// a tab with no items.
			try
			{
				dte.ExecuteCommand("View.PropertiesWindow", "");
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				tab.Activate();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				tab.ToolBoxItems.Item(1).Select();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}		
		}

		static void DeleteToolBox()
		{
			try
			{
				foreach (ToolBoxTab existingTab in toolBox.ToolBoxTabs)
				{
					if (string.Compare(existingTab.Name, tabName, true, CultureInfo.InvariantCulture) == 0)
					{
						existingTab.Delete();
						break;
					}
				}
			}
			catch
			{
				Console.WriteLine("Error in deleting tab");
			}
		}

		static bool CheckVSClosed()
		{
			// The loop repeats until no devenv process is found or the user clicks Cancel.
			while(IsVSActive())
			{
				DialogResult res = MessageBox.Show("The setup cannot continue while Visual Studio is open.\n\n\r Please close all instances of Visual Studio and click Retry button. Click Cancel to abort installation", 
					"Selromex Labs Installer", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, 
					MessageBoxDefaultButton.Button1);
				if (res == DialogResult.Cancel)
				{
					MessageBox.Show("Installation cancelled.", "Selromex Labs installer", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return false;
				}
			}
			return true;
		}

		static bool IsVSActive()
		{
			// Any exception while listing processes is printed, and the method then reports Visual
			// Studio as not running.
			try
			{
				Process[] proc = Process.GetProcesses();
				for (int i = 0; i < proc.Length; i++)
				{
					if (string.Compare(proc[i].ProcessName, "devenv", true, CultureInfo.InvariantCulture) == 0)
						return true;
				}

			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
			return false;
		}
	}
}
