/*
 * Runs each test against two ports joined back to back: socat makes a pair of pseudo-terminals and
 * links them as COM1 and COM2 inside a fresh temporary directory, so bytes written on one end are
 * read on the other. xUnit builds a new instance for every test, so the constructor and Dispose
 * run around each test and every test gets its own directory, socat process and two unopened
 * ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IXVITO.Tests
{
	/// <summary>
	/// Tests of DotNetSerialPort on COM1 and COM2: the two ends of a null-modem cable that socat makes of a pty pair.
	/// </summary>
	public class DotNetSerialPortTests : IDisposable
	{
		/// <summary>
		/// A random name per instance keeps the links of one test apart from those of any other.
		/// </summary>
		private string ports = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private Process socat;
		private DotNetSerialPort com1 = new DotNetSerialPort();
		private DotNetSerialPort com2 = new DotNetSerialPort();

		public DotNetSerialPortTests() {
			Directory.CreateDirectory(ports);
			// Set before socat starts and before any port is opened, so the directory is named in
			// the environment from the first use of either port.
			Environment.SetEnvironmentVariable("CPCBASE_PORTS", ports);
			socat = Process.Start(new ProcessStartInfo("socat",
				"pty,raw,echo=0,link=" + ports + "/COM1 pty,raw,echo=0,link=" + ports + "/COM2") { UseShellExecute = false });
			// socat creates the links a little after it starts, so the test waits for both links
			// to exist.
			WaitFor(() => File.Exists(ports + "/COM1") && File.Exists(ports + "/COM2"));
		}

		/// <summary>
		/// Closes both ports before killing socat, and waits for socat to exit before deleting the
		/// directory that holds its links.
		/// </summary>
		public void Dispose() {
			com1.Dispose();
			com2.Dispose();
			socat.Kill();
			socat.WaitForExit();
			Directory.Delete(ports, true);
		}

		/// <summary>
		/// Polls at most 200 times, 10 ms apart, which is about 2 s; on timeout it returns quietly
		/// and leaves the failure to the caller's assert.
		/// </summary>
		private static void WaitFor(Func<bool> condition) {
			for (int i = 0; i < 200 && !condition(); i++)
				Thread.Sleep(10);
		}

		[Fact]
		public void ListsThePorts() {
			Assert.Equal(new[] { "COM1", "COM2" }, com1.AvailablePorts.Cast<string>());
			Assert.Equal(2, com1.PortCount);
		}

		[Fact]
		public void OpensWithSettingsAndKeepsThem() {
			Assert.True(com1.Open("COM1", 9600, 7, DotNetSerialPort.Parity.EVENPARITY, DotNetSerialPort.StopBits.TWOSTOPBITS));
			Assert.True(com1.IsOpen);
			Assert.Equal(1, com1.PortNumber);
			Assert.Equal(9600, com1.BaudRate);
			Assert.Equal(7, com1.ByteSize);
			Assert.Equal(DotNetSerialPort.Parity.EVENPARITY, com1.ParityBit);
			Assert.Equal(DotNetSerialPort.StopBits.TWOSTOPBITS, com1.StopBit);
			Assert.True(com2.Open(2));
			Assert.Equal(2, com2.PortNumber);
			com1.Close();
			Assert.False(com1.IsOpen);
		}

		[Fact]
		public void EachWriteFormArrivesAtTheOtherEnd() {
			com1.Open("COM1");
			com2.Open("COM2");
			com1.Write(new byte[] { 0x41, 0x42 }, 1000);
			com1.WriteByte(0x43);
			com1.WriteString("DE");
			com1.WriteString("FG", 1000);
			com1.WriteHexString("48 49");
			com1.WriteHexString("4A4B", 1000);
			// 2 + 1 + 2 + 2 + 2 + 2 = 11 bytes; hex with a space ("48 49") and without one
			// ("4A4B") gives the same kind of bytes, HIJK.
			Assert.Equal("ABCDEFGHIJK", com2.ReadString(11, 2000));
		}

		[Fact]
		public void EachReadFormTakesWhatArrived() {
			com1.Open("COM1");
			com2.Open("COM2");
			com2.WriteString("abcdefghij");
			Assert.Equal(Encoding.ASCII.GetBytes("ab"), com1.Read(2));
			Assert.Equal(Encoding.ASCII.GetBytes("cd"), com1.Read(2, 1000));
			Assert.Equal("ef", com1.ReadString(2));
			Assert.Equal("gh", com1.ReadString(2, 1000));
			// Four reads of 2 bytes have taken 8 of the 10 bytes; the wait makes sure the last 2
			// have arrived before the read with no count.
			WaitFor(() => com1.RQUsedBytes == 2);
			Assert.Equal("ij", com1.ReadString());
			// With the queue empty, the read with no count yields null instead of waiting.
			Assert.Null(com1.ReadString());
		}

		[Fact]
		public void RaisesTheEventsOfData() {
			ManualResetEvent received = new ManualResetEvent(false);
			ManualResetEvent eventChar = new ManualResetEvent(false);
			ManualResetEvent sent = new ManualResetEvent(false);
			com1.DataReceived += delegate { received.Set(); };
			com1.EventCharReceived += delegate { eventChar.Set(); };
			com2.OutputBufferEmpty += delegate { sent.Set(); };
			com1.Open("COM1");
			com2.Open("COM2");
			com2.WriteString("hi\r");
			Assert.True(received.WaitOne(2000));
			Assert.True(eventChar.WaitOne(2000));
			Assert.True(sent.WaitOne(2000));
		}

		[Fact]
		public void CountsBytesSentAndReceived() {
			com1.Open("COM1");
			com2.Open("COM2");
			com2.WriteString("12345");
			com1.Read(5, 2000);
			Assert.Equal(5, com2.BytesSent);
			Assert.Equal(5, com1.BytesReceived);
			com1.ResetStats();
			Assert.Equal(0, com1.BytesReceived);
		}

		[Fact]
		public void ClearsAndResetsTheQueues() {
			com1.Open("COM1");
			com2.Open("COM2");
			com2.WriteString("1234");
			com2.ClearTxBuffer();
			Assert.Equal(0, com2.TQUsedBytes);
			// Clearing came after the 4 bytes had already left com2, so all of them still reach
			// com1.
			WaitFor(() => com1.RQUsedBytes == 4);
			Assert.Equal(4, com1.RQUsedBytes);
			com1.ClearRxBuffer();
			Assert.Equal(0, com1.RQUsedBytes);
			com2.WriteString("56");
			WaitFor(() => com1.RQUsedBytes == 2);
			com1.Reset();
			Assert.Equal(0, com1.RQUsedBytes);
			// After Reset the port still receives, so it is left open.
			com2.WriteString("7");
			Assert.Equal("7", com1.ReadString(1, 2000));
		}

		[Fact]
		public void RefusesToOpenTwiceOrAMissingPort() {
			com1.Open("COM1");
			Assert.Throws<SerialPortException>(() => com1.Open("COM1"));
			Assert.Throws<SerialPortException>(() => com2.Open("COM9"));
			Assert.False(com2.IsOpen);
		}

		[Fact]
		public void RefusesClosedPortsBadHexAndShortReads() {
			Assert.Throws<SerialPortException>(() => com1.WriteString("x"));
			com1.Open("COM1");
			com2.Open("COM2");
			Assert.Throws<SerialPortException>(() => com1.WriteHexString("4G"));
			com2.WriteString("xy");
			// Only 2 of the 4 bytes asked for ever arrive, so the read fails once its 200 ms run
			// out.
			Assert.Throws<SerialPortException>(() => com1.Read(4, 200));
		}

		[Fact]
		public void DisposeReleasesPortsThatAreNotOpen() {
			Process self = Process.GetCurrentProcess();
			long before = self.WorkingSet64;
			for (int i = 0; i < 10000; i++)
				new DotNetSerialPort().Dispose();
			self.Refresh();
			// 20 << 20 is 20 MiB (20,971,520 bytes) of growth allowed for 10000 ports.
			Assert.InRange(self.WorkingSet64 - before, long.MinValue, 20 << 20);
		}
	}
}
