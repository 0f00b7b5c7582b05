// Stand-in for the assembly browser dotexplorer.exe, not the real one: prints each file it is asked to open.
using System;

namespace DotExplorer
{
	class Explorer
	{
		static void Main(string[] args)
		{
			foreach (string arg in args)
			{
				foreach (string file in arg.Split(';'))
				{
					Console.WriteLine(file);
				}
			}
		}
	}
}
