using System;

namespace IXVITO.Example
{
	/// <summary>
	/// Example of DotNetSerialPort: a terminal on the port named on the command line (COM1 when none).
	/// </summary>
	class Program
	{
		static void Main(string[] args) {
			DotNetSerialPort port = new DotNetSerialPort();
			foreach (string name in port.AvailablePorts)
				Console.WriteLine(name);
			// Runs on the port's listener thread. ReadString returns null on an empty queue, which
			// Console.Write prints as nothing.
			port.DataReceived += delegate { Console.Write(port.ReadString()); };
			port.Open(args.Length > 0 ? args[0] : "COM1");
			string line;
			while ((line = Console.ReadLine()) != null)
				port.WriteString(line + "\r");
			Console.WriteLine("Sent {0} bytes, received {1} bytes.", port.BytesSent, port.BytesReceived);
			port.Close();
		}
	}
}
