/*
 * A Visual Studio add-in that registers one named command on the Tools command bar and, when that
 * command runs, starts an external explorer executable kept in the add-in's own folder. Before
 * starting it, the add-in walks the open solution's projects and reads each active configuration's
 * primary output file. It passes the outputs that exist and end in .exe, .dll or .netmodule as one
 * semicolon-separated argument string. OnConnection must run first, because Launch reads the host
 * object that it stores.
 */
using System;
using System.IO;
using System.Diagnostics;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;

namespace DotExplorerAddin
{
	/// <summary>
	/// The ProgId joined to the command name "DotExplorerAddin" gives the full name
	/// "DotExplorerAddin.Connect.DotExplorerAddin" that QueryStatus and Exec compare against.
	/// </summary>
	[GuidAttribute("1B2E7165-B932-4134-879B-7AB18BEA6D96"), ProgId("DotExplorerAddin.Connect")]
	public class Connect : Object, Extensibility.IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>
		/// Host automation object, set in OnConnection and used by Launch to reach the open
		/// solution.
		/// </summary>
		private _DTE applicationObject;
		private AddIn addInInstance;

		public Connect()
		{
		}

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			applicationObject = (_DTE)application;
			addInInstance = (AddIn)addInInst;

			object[] contextGUIDS = new object[] { };
			Commands commands = applicationObject.Commands;
			_CommandBars commandBars = (_CommandBars)applicationObject.CommandBars;

			// Any exception from registering the command or placing it on the bar is caught and
			// ignored, so connection still completes even without a menu entry.
			try
			{
				Command command = commands.AddNamedCommand(addInInstance, "DotExplorerAddin", "Ralvatec .NET Explorer", "Executes the command for Ralvatec .NET Explorer", false, 104, ref contextGUIDS, (int)(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled));
				CommandBar commandBar = commandBars["Tools"];
				// Places the command's control at position 1 on the Tools bar.
				command.AddControl(commandBar,1);
				
			}
			catch(Exception)
			{
			}
		}

		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
		{
		}
		
		public void OnAddInsUpdate(ref Array custom)
		{
		}
		
		public void OnStartupComplete(ref Array custom)
		{
		}
		
		public void OnBeginShutdown(ref Array custom)
		{
		}
		
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Status is set only when no text is requested and only for this add-in's command;
			// otherwise it is left unchanged.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName ==  "DotExplorerAddin.Connect.DotExplorerAddin")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
			}
		}

		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Stays false for other commands or options, so the host does not treat them as
			// handled here.
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "DotExplorerAddin.Connect.DotExplorerAddin")
				{
					Launch();
					handled = true;
					return;
				}
			}
		}
		
		private void Launch()
		{
			Assembly assm = Assembly.GetExecutingAssembly();
			string path = assm.Location;
			// Everything after the last path separator is cut off, leaving the add-in's own folder,
			// where the browser is expected to sit.
			int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
			string folder = path.Substring(0,pos);
			string exePath = folder + Path.DirectorySeparatorChar + "dotexplorer.exe";
			FileInfo fileInfo = new FileInfo(exePath);
			if(!fileInfo.Exists)
			{
				MessageBox.Show("Ralvatec .NET Explorer (dotexplorer.exe) does not exist in "+folder , "Error");		
				return;
			}

			ProcessStartInfo psi = new ProcessStartInfo();
			if(applicationObject.Solution!=null)
			{
				// k counts accepted outputs so that every output after the first is preceded by
				// ";". For example, a.dll and C:\My Dir\b.exe give a.dll;"C:\My Dir\b.exe".
				int k = 0;
				// DTE collections are 1-based, so the index runs from 1 to Count.
				for (int i = 1; i <= applicationObject.Solution.Projects.Count; i++)
				{
					Project prj = applicationObject.Solution.Projects.Item(i);
					string prjfile = GetProjectOutputFile( prj );
					if(prjfile!=null)
					{
						if(prjfile.ToLower().EndsWith(".exe") || prjfile.ToLower().EndsWith(".dll") || prjfile.ToLower().EndsWith(".netmodule"))
						{
							fileInfo = new FileInfo(prjfile);
							if(fileInfo.Exists) 
							{
								if(prjfile.IndexOf(" ")>=0) prjfile="\""+prjfile+"\"";
								if(k>0) psi.Arguments += ";";
								if(psi.Arguments==null) psi.Arguments = prjfile;
								else psi.Arguments+=prjfile;
								k++;
							}
						}
					}
				}
			}
			psi.FileName = exePath;
			psi.WindowStyle = ProcessWindowStyle.Normal;
			System.Diagnostics.Process.Start(psi);
		}
		
		/// <summary>
		/// Returns the first file of the active configuration's primary output group, or null if
		/// there is no configuration manager, no active configuration, or no matching group with
		/// files.
		/// </summary>
		private string GetProjectOutputFile(Project prj)
		{
			ConfigurationManager cfgMan = prj.ConfigurationManager;
			if(cfgMan == null) return null;
			
			Configuration config = cfgMan.ActiveConfiguration;
			if(config == null) return null;
			

			OutputGroups groups = config.OutputGroups;
			for(int i=1; i<=groups.Count; i++)
			{
				OutputGroup group = groups.Item(i);
				// Both capitalisations of the display name are accepted.
				if(group.DisplayName == "Primary output" || group.DisplayName == "Primary Output")
				{
					object[] URLS = (object[])group.FileURLs;
					if(URLS.Length>0)
					{
						string url = URLS[0].ToString();
						if(url.StartsWith("file://"))
						{
							url = url.Substring(8);
						}
						return url;
					}
				}
			}
			return null;
		}

	}
}
