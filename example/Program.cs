using System;
using System.Windows.Forms;
using AxDartSock;
namespace Example
{
	/// <summary>
	/// Connects to HOST PORT, sends each line of standard input and prints the reply line, and
	/// prints each event as it comes.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			int port;
			if (args.Length != 2 || !int.TryParse(args[1], out port))
			{
				Console.Error.WriteLine("usage: example HOST PORT (then lines to send on standard input)");
				return 2;
			}
			AxTcp ax = Host.Create();
			ax.StateEvent += (sender, e) => Console.WriteLine("event: State");
			ax.ReceiveEvent += (sender, e) => Console.WriteLine("event: Receive");
			ax.SendEvent += (sender, e) => Console.WriteLine("event: Send");
			ax.Error += (sender, e) => Console.WriteLine("event: Error " + e.number + " " + e.description);
			ax.Connect(args[0], port);
			Console.WriteLine("local " + ax.LocalAddress + ":" + ax.LocalPort + ", remote " + ax.RemoteAddress + ":" + ax.RemotePort);
			for (string line; (line = Console.ReadLine()) != null; )
			{
				object data = line + "\n", reply = "", token = "\n";
				ax.Send(ref data);
				ax.Search(ref reply, ref token);
				Console.Write("reply: " + reply);
				Application.DoEvents();
			}
			ax.Close();
			Application.DoEvents();
			return 0;
		}
	}
}
