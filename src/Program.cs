/*
 * Starts the application by running MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace LinearProjector
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
