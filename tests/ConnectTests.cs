/*
 * Tests the add-in's Connect class against the stub host. They check that connecting twice
 * registers one Tools command, and that QueryStatus and Exec answer only the add-in's own command
 * name. They also run the command through the stub host process and check that only the existing
 * assemblies are opened. Finally, they check that running the command with no explorer available
 * brings up an error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using DevEnv;
using Xunit;

namespace DotExplorerAddin.Tests
{
	public class ConnectTests
	{
		private const string Name = "DotExplorerAddin.Connect.DotExplorerAddin";

		[Fact]
		public void ConnectingAddsTheCommandToToolsOnce()
		{
			Host host = new Host(new string[0]);
			host.Load(new Connect());
			host.Load(new Connect());
			// The host's Add throws on a repeated command name, so a single Tools entry after two
			// loads shows the second connection added no second entry.
			Assert.Equal(new[] { Tuple.Create("Ralvatec .NET Explorer", Name) }, host.Tools);
		}

		[Fact]
		public void QueryStatusAndExecAnswerOnlyTheirCommand()
		{
			Connect connect = new Connect();
			vsCommandStatus status = 0;
			object text = null, varIn = null, varOut = null;
			bool handled = false;
			connect.QueryStatus(Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, status);
			// The status is preset to Unsupported, so the assertion below shows that neither an
			// unknown name nor a text-wanted query changes it.
			status = vsCommandStatus.vsCommandStatusUnsupported;
			connect.QueryStatus("Other", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			connect.QueryStatus(Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedName, ref status, ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, status);
			connect.Exec("Other", vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			Assert.False(handled);
		}

		[Fact]
		public void CommandOpensTheBuiltAssemblies()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			// x.dll is never created and notes.txt is not an assembly, so only App.exe and the
			// path with spaces are expected to be opened.
			string[] files = { "App.exe", "my dir/My Lib.dll", "notes.txt", "x.dll" };
			Directory.CreateDirectory(Path.Combine(dir, "my dir"));
			foreach (string file in files.Take(3)) File.WriteAllText(Path.Combine(dir, file), "");
			string devenv = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/devenv/bin/Debug/net48/devenv.exe");
			// Each name is quoted so the space in "my dir/My Lib.dll" stays within one argument
			// when the stub host runs under mono.
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + devenv + "\" \"" + string.Join("\" \"", files) + "\"");
			// The stub host builds full paths with Path.GetFullPath, so this working directory
			// makes every output path start with dir.
			psi.WorkingDirectory = dir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			string output = System.Diagnostics.Process.Start(psi).StandardOutput.ReadToEnd();
			// Only lines starting with dir are kept, which drops the host's own status and
			// "handled" lines from the comparison.
			Assert.Equal(new[] { Path.Combine(dir, files[0]), Path.Combine(dir, files[1]) }, output.Split('\n').Where(line => line.StartsWith(dir)));
		}

		[Fact]
		public void MissingExplorerShowsTheErrorBox()
		{
			Host host = new Host(new string[0]);
			Connect connect = new Connect();
			host.Load(connect);
			string caption = null;
			// The forms Timer ticks on the message loop while the error box is modal, records its
			// caption and closes it, so that Exec can return.
			Timer timer = new Timer();
			timer.Tick += (sender, e) =>
			{
				if (Application.OpenForms.Count == 0) return;
				caption = Application.OpenForms[0].Text;
				Application.OpenForms[0].Close();
			};
			timer.Start();
			object varIn = null, varOut = null;
			bool handled = false;
			connect.Exec(Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			timer.Stop();
			Assert.Equal("Error", caption);
			Assert.True(handled);
		}
	}
}
