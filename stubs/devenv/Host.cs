// Stand-in for Visual Studio (devenv.exe), not the real host: it makes the few automation objects that
// the add-in calls, for a solution of the built files on its command line, connects the add-in and runs
// the commands it puts on the Tools bar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using DotExplorerAddin;

namespace DevEnv
{
	public class Host
	{
		public List<Tuple<string, string>> Tools = new List<Tuple<string, string>>();
		public AddIn AddIn = Auto.Make<AddIn>((m, a) => Marshal.GenerateProgIdForType(typeof(Connect)));
		public _DTE Dte;
		private List<string> commands = new List<string>();

		public Host(string[] files)
		{
			Projects projects = Auto.Make<Projects>((m, a) => m == "get_Count" ? (object)files.Length : Project(files[(int)a[0] - 1]));
			Solution solution = Auto.Make<Solution>((m, a) => projects);
			// Any call on this Tools bar throws NullReferenceException here, because its answer is
			// null, unlike the Tools bar Visual Studio provides.
			CommandBar tools = Auto.Make<CommandBar>(null);
			_CommandBars bars = Auto.Make<_CommandBars>((m, a) => "Tools".Equals(a[0]) ? tools : throw new ArgumentException("No bar " + a[0]));
			Commands named = Auto.Make<Commands>((m, a) => Add(((AddIn)a[0]).ProgID + "." + a[1], (string)a[2]));
			// Every _DTE member other than Commands and CommandBars returns the solution here,
			// unlike Visual Studio, where each property returns its own object.
			Dte = Auto.Make<_DTE>((m, a) => m == "get_Commands" ? named : m == "get_CommandBars" ? bars : (object)solution);
		}

		public void Load(Connect addin)
		{
			Array custom = new object[0];
			addin.OnConnection(Dte, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
		}

		private Command Add(string name, string buttonText)
		{
			if (commands.Contains(name)) throw new ArgumentException(name + " exists");
			commands.Add(name);
			return Auto.Make<Command>((m, a) => { Tools.Insert((int)a[1] - 1, Tuple.Create(buttonText, name)); return null; });
		}

		private static Project Project(string file)
		{
			OutputGroup group = Auto.Make<OutputGroup>((m, a) => m == "get_DisplayName" ? "Primary output" : (object)new object[] { "file:///" + Path.GetFullPath(file) });
			OutputGroups groups = Auto.Make<OutputGroups>((m, a) => m == "get_Count" ? (object)1 : group);
			Configuration config = Auto.Make<Configuration>((m, a) => groups);
			ConfigurationManager manager = Auto.Make<ConfigurationManager>((m, a) => config);
			return Auto.Make<Project>((m, a) => manager);
		}

		static void Main(string[] args)
		{
			Host host = new Host(args);
			Connect connect = new Connect();
			host.Load(connect);
			for (int i = 0; i < host.Tools.Count; i++)
			{
				vsCommandStatus status = 0;
				object text = null, varIn = null, varOut = null;
				bool handled = false;
				connect.QueryStatus(host.Tools[i].Item2, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
				Console.WriteLine((i + 1) + " " + host.Tools[i].Item1 + " " + host.Tools[i].Item2 + ": " + status);
				connect.Exec(host.Tools[i].Item2, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
				Console.WriteLine("handled " + handled);
			}
		}
	}

	class Auto : RealProxy
	{
		private Func<string, object[], object> answer;

		private Auto(Type type, Func<string, object[], object> answer) : base(type)
		{
			this.answer = answer;
		}

		public static T Make<T>(Func<string, object[], object> answer)
		{
			return (T)new Auto(typeof(T), answer).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			object[] args = call.Args;
			return new ReturnMessage(answer(call.MethodName, args), args, args.Length, call.LogicalCallContext, call);
		}
	}
}
