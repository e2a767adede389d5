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
	class velraZo
	{
		static EnvDTE.DTE dte1;
		static EnvDTE.ToolBoxTab tab2=null;
		static EnvDTE.ToolBox box1;
		static string tabName = "Selromex Labs UI";

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				if (CheckVSClosed())
				{
					InstallOnVs("VisualStudio.DTE.7", args);
					InstallOnVs("VisualStudio.DTE.7.1", args);
				}
			}
			catch
			{
				try
				{
					if (dte1 != null)
					{
						dte1.Quit();
						dte1 = null;
					}
				}
				catch
				{
				}
			}
		}

		static void InstallOnVs(string progId, string[] args)
		{
			Type dte1type = Type.GetTypeFromProgID(progId);
			if (dte1type == null)
				return;
			dte1 = (EnvDTE.DTE)Activator.CreateInstance(dte1type);
			Console.WriteLine("Getting ToolBox...");

			EnvDTE.Window wind = dte1.Windows.Item("{B1E99781-AB81-11D0-B683-00AA00A3EE26}");
			box1 = (ToolBox)wind.Object;
			try
			{
				tabName = args[1];
			}
			catch
			{
				Console.WriteLine("Error: unable to get tab name");
				return;
			}

			//delete old ToolBox
			foreach (ToolBoxTab tab1 in box1.ToolBoxTabs)
			{
				if (string.Compare(tab1.Name, tabName, true, CultureInfo.InvariantCulture) == 0)
				{
					tab1.Delete();
					break;
				}
			}

			tab2 = box1.ToolBoxTabs.Add(tabName);
			if (args.GetLength(0) >= 2)
			{
				switch (string.IsInterned(args[0]))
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
			dte1.Quit();
			dte1 = null;
		}	

		static void AddToToolBox(string assemblyfullpath)
		{
			try
			{
				FileInfo file = new FileInfo(assemblyfullpath);
				if (file.Exists)
				{
					tab2.ToolBoxItems.Add(tabName, assemblyfullpath, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message.ToString());
			}
		}

		static void tabActivate()
		{
			try
			{
				dte1.ExecuteCommand("View.PropertiesWindow", "");
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message.ToString());
			}
			try
			{
				tab2.Activate();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message.ToString());
			}
			try
			{
				tab2.ToolBoxItems.Item(1).Select();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message.ToString());
			}		
		}

		static void DeleteToolBox()
		{
			try
			{
				foreach (ToolBoxTab tab1 in box1.ToolBoxTabs)
				{
					if (string.Compare(tab1.Name, tabName, true, CultureInfo.InvariantCulture) == 0)
					{
						tab1.Delete();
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
