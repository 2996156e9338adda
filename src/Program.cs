using System;
using System.Windows.Forms;

namespace EvviRex.DrawCallMonitor
{
	static class Program
	{
		/// <summary>
		/// Starts the main window, handing on the command line
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new DrawCallMonitorForm(args));
		}
	}
}
