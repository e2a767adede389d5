using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IXVITO
{
	/// <summary>
	/// Serial port component wrapping the CPCBase native library.
	/// </summary>
	[CategoryAttribute("Windows Forms")]
	public class DotNetSerialPort: System.ComponentModel.Component
	{
		/// <summary>
		/// Enumeration for all of available handshake types.
		/// </summary>
		public enum HandShake
		{
			/// <summary>
			/// No handshake.
			/// </summary>
			None =							0,
			/// <summary>
			/// RTS handshake.
			/// </summary>
			RTS_Handshake =					1,
			/// <summary>
			/// DTR handshake.
			/// </summary>
			DTR_Handshake =					2,
			/// <summary>
			/// XON/XOFF handshake.
			/// </summary>
			XonXoff_Handshake =				3
		};

		/// <summary>
		/// Enumeration for all of available parity bit types.
		/// </summary>
		public enum Parity
		{	
			/// <summary>
			/// No Parity bit.
			/// </summary>
			NOPARITY =						0,
			/// <summary>
			/// Odd Parity bit.
			/// </summary>
			ODDPARITY =						1,
			/// <summary>
			/// Even Parity Bit.
			/// </summary>
			EVENPARITY =					2,
			/// <summary>
			/// Mark Parity Bit.
			/// </summary>
			MARKPARITY =					3,
			/// <summary>
			/// Space Parity Bit.
			/// </summary>
			SPACEPARITY =					4
		};

		/// <summary>
		/// Enumeration for all of available Stop bit types.
		/// </summary>
		public enum StopBits
		{
			/// <summary>
			/// 1 Stop Bit.
			/// </summary>
			ONESTOPBIT =					0,
			/// <summary>
			/// 1.5 Stop Bits
			/// </summary>
			ONE5STOPBITS =					1,
			/// <summary>
			/// 2 Stop Bits
			/// </summary>
			TWOSTOPBITS =					2
		};


		#region component events		
		private EventHandler onRingEvent;
		/// <summary>
		/// Occurs when modem signals that an incoming call has been detected
		/// (only on TAPI serial ports).
		/// </summary>
		public event EventHandler RingEvent {
			// Synchronized locks on this instance, so handlers can be added and removed from
			// several threads without losing one.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onRingEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onRingEvent -= value; }
		}
		/// <summary>
		/// Called from the listener thread. Handlers receive null instead of EventArgs.Empty.
		/// </summary>
		private void OnRingEvent() {
			if (onRingEvent != null) onRingEvent(this, null);
		}

		private EventHandler onEventCharReceived;
		/// <summary>
		/// Occurs when the event character has been arrived
		/// to the port's receive buffer.
		/// </summary>
		public event EventHandler EventCharReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onEventCharReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onEventCharReceived -= value; }
		}
		private void OnEventCharReceived() {
			if (onEventCharReceived != null) onEventCharReceived(this, null);
		}

		private EventHandler onLineStatusErrorOccured;
		/// <summary>
		/// Occurs when a line-status error occurs.
		/// Line-status errors are CE_FRAME, CE_OVERRUN, and CE_RXPARITY.
		/// </summary>
		public event EventHandler LineStatusErrorOccured {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onLineStatusErrorOccured += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onLineStatusErrorOccured -= value; }
		}
		private void OnLineStatusErrorOccured() {
			if (onLineStatusErrorOccured != null) onLineStatusErrorOccured(this, null);
		}

		private EventHandler onOutputBufferEmpty;
		/// <summary>
		/// Occurs when the Transmit buffer is empty.
		/// </summary>
		public event EventHandler OutputBufferEmpty {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onOutputBufferEmpty += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onOutputBufferEmpty -= value; }
		}
		private void OnOutputBufferEmpty() {
			if (onOutputBufferEmpty != null) onOutputBufferEmpty(this, null); 
		}

		private EventHandler onDSRToggled;
		/// <summary>
		///  Reports the changes in state of the data-set-ready (DSR) signal.
		/// </summary>
		public event EventHandler DSRToggled {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onDSRToggled += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onDSRToggled -= value; }
		}
		private void OnDSRToggled() {
			if (onDSRToggled != null) onDSRToggled(this, null); 
		}

		private EventHandler onDataReceived;
		/// <summary>
		/// Occurs when data has been received.
		/// </summary>
		public event EventHandler DataReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onDataReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onDataReceived -= value; }
		}
		private void OnDataReceived() {
			if (onDataReceived != null) onDataReceived(this, null); 
		}

		private EventHandler onCTSToggled;
		/// <summary>
		///  Reports the changes in state of the clear-to-send (CTS) signal.
		/// </summary>
		public event EventHandler CTSToggled {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onCTSToggled += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onCTSToggled -= value; }
		}
		private void OnCTSToggled() {
			if (onCTSToggled != null) onCTSToggled(this, null); 
		}

		private EventHandler onCDToggled;
		/// <summary>
		///  Reports the changes in state of the receive-line-signal (RLSD).
		/// </summary>
		public event EventHandler CDToggled {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onCDToggled += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onCDToggled -= value; }
		}
		private void OnCDToggled() {
			if (onCDToggled != null) onCDToggled(this, null); 
		}

		private EventHandler onBreakSignalReceived;
		/// <summary>
		/// Occurs when the serial port detects a break state.
		/// </summary>
		public event EventHandler BreakSignalReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { onBreakSignalReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { onBreakSignalReceived -= value; }
		}
		private void OnBreakSignalReceived() {
			if (onBreakSignalReceived != null) onBreakSignalReceived(this, null);
		}
		#endregion
		
		#region component properties		
		/// <summary>
		/// Port's baud rate in bits/second.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("Sets baudrate of serial port."),
		BrowsableAttribute(true),
		DefaultValueAttribute(115200),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public int BaudRate {
			get {
				// Returns the cached value from the setter or the last Open, not the native
				// setting.
				return pBaudRate;
			}
			set {
				// Ignored without error while the port is open. The value takes effect on the next
				// Open overload that does not pass its own baud rate.
				if(!IsOpen)pBaudRate = value;
			}
		}

		/// <summary>
		/// Number of bits per byte, 5-8.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("Byte Size of the Serial Port. Must be between 5 and 8"),
		BrowsableAttribute(true),
		DefaultValueAttribute(8),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public int ByteSize {
			get {
				return pByteSize;
			}
			set {
				// Ignored while open. It is used by the next Open that does not pass a byte size.
				if(!IsOpen)pByteSize = value;
			}
		}

		/// <summary>
		/// Parity scheme to be used.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("Parity Bit."),
		BrowsableAttribute(true),
		DefaultValueAttribute(Parity.NOPARITY),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public Parity ParityBit {
			get {
				return pParityBit;
			}
			set {
				// Ignored while open. It is used by the next Open that does not pass a parity.
				if(!IsOpen)pParityBit = value;
			}
		}
		
		/// <summary>
		/// Hardware or software handshake scheme to be used.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("handshake Method of Serial Port."),
		BrowsableAttribute(true),
		DefaultValueAttribute(HandShake.None),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public HandShake HandShakeProperty {
			get {
				return pHandShake;
			}
			set {
				// Ignored while open. Init reads it only when a port is opened.
				if(!IsOpen)pHandShake = value;
			}
		}

		/// <summary>
		/// Stop bit(s) to be used.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("Sets Stop Bits."),
		BrowsableAttribute(true),
		DefaultValueAttribute(StopBits.ONESTOPBIT),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public StopBits StopBit {
			get {
				return pStopBit;
			}
			set {
				// Ignored while open. It is used by the next Open that does not pass stop bits.
				if(!IsOpen)pStopBit = value;
			}
		}

		/// <summary>
		/// Number of bytes in the receive queue.
		/// </summary>	
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public int RQUsedBytes {
			get {				
				// Queries the native object without CheckPort, so it does not throw when the port
				// is closed.
				pRQUsedBytes = (int)CPC_GetRQUsedBytes(serialPortHandle); 
				return pRQUsedBytes;
			}
		}

		/// <summary>
		/// Number of bytes in the transmit queue.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public int TQUsedBytes {
			get {
				pTQUsedBytes = (int)CPC_GetTQUsedBytes(serialPortHandle); 
				return pTQUsedBytes;
			}
		}

		/// <summary>
		/// Character used for event processing.
		/// </summary>			
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false),
		DefaultValueAttribute('\r')]
		public char EventChar {
			get {
				pEventChar = (Char)CPC_GetEventChar(serialPortHandle);
				return pEventChar;
			}
			set {
				pEventChar = value;
				CPC_SetEventChar(serialPortHandle, (byte)this.pEventChar);
			}
		}

		/// <summary>
		/// XON character used for the XON/XOFF flow control.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public char XonChar {
			get {
				pXonChar = (Char)CPC_GetXonChar(serialPortHandle);
				return pXonChar;
			}
			set {
				pXonChar = value;
				CPC_SetXonChar(serialPortHandle, (byte)pXonChar);
			}
		}		

		/// <summary>
		/// XOFF character used for the XON/XOFF flow control.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public char XoffChar {
			get {
				pXoffChar = (Char)CPC_GetXoffChar(serialPortHandle);
				return pXoffChar;
			}
			set {
				pXoffChar = value;
				CPC_SetXoffChar(serialPortHandle, (byte)this.pXoffChar);
			}
		}	

		/// <summary>
		/// Size of the transmit buffer, in bytes.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("Sets transmit buffer size"),
		BrowsableAttribute(false),
		DefaultValueAttribute(4096),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public int TxBufferSize {
			get {
				pTxBufferSize = (int)CPC_GetTxBufferSize(serialPortHandle);
				return pTxBufferSize;
			}
			set {
				// The native call comes first and its result is ignored. The cache is updated
				// regardless.
				CPC_SetTxBufferSize(serialPortHandle, (uint)value);
				pTxBufferSize = value;
			}
		}

		/// <summary>
		/// Size of the receive buffer, in bytes.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		DescriptionAttribute("Sets receive buffer size"),
		BrowsableAttribute(false),
		DefaultValueAttribute(4096),
		EditorBrowsableAttribute(EditorBrowsableState.Always)]
		public int RxBufferSize {
			get {
				pRxBufferSize = (int)CPC_GetRxBufferSize(serialPortHandle);
				return pRxBufferSize;
			}
			set {
				CPC_SetRxBufferSize(serialPortHandle, (uint)value);
				pRxBufferSize = value;									
			}
		}	
		
		/// <summary>
		/// The Win32 handle of the current os-level port handle.
		/// </summary>	
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public IntPtr PortHandle {
			get {
				// Throws when the port is closed, through CheckPort.
				pPortHandle = GetPortHandle();
				return pPortHandle;
			}
		}		


		/// <summary>
		/// Current state of the Ring indicator (only on TAPI serial ports).
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool Ring {
			get {
				pRing = CPC_GetRing(serialPortHandle);
				return pRing;
			}
		}

		/// <summary>
		/// State of the Data Terminal Ready signal.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool DTREnabled {
			get {
				pDTREnabled = CPC_GetDTR(serialPortHandle);
				return pDTREnabled;
			}
			set {
				CPC_SetDTR(serialPortHandle, value);		
				pDTREnabled = value;
			}
		}	

		/// <summary>
		/// State of the Request-To-Send line.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool RTSEnabled {
			get {
				pRTSEnabled = CPC_GetRTS(serialPortHandle);
				return pRTSEnabled;
			}
			set {
				CPC_SetRTS(serialPortHandle, value);
				pRTSEnabled = value;
			}
		}	

		/// <summary>
		/// Suspends character transmission and places the transmission line in a break state
		/// until True = ClearCommBreak is called (or false = SetCommBreak is called).
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool BreakState {
			get {
				pSetBreak = CPC_GetBreak(serialPortHandle);
				return pSetBreak;
			}
			set {
				CPC_SetBreak(serialPortHandle, value);
				pSetBreak = value;
			}
		}

		/// <summary>
		/// Returns the modem's receive-line-signal (RLSD) state.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool CD {
			get{
				pCD = CPC_GetCD(serialPortHandle);
				return pCD;
			}
		}

		/// <summary>
		/// The clear-to-send (CTS) signal state.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool CTS {
			get{
				pCTS = CPC_GetCTS(serialPortHandle);
				return pCTS;
			}
		} 

		/// <summary>
		/// The data-set-ready (DSR) signal state.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool DSR {
			get{
				pDSR = CPC_GetDSR(serialPortHandle);
				return pDSR;
			}
		}

		/// <summary>
		/// Available serial ports of the pc.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public StringCollection AvailablePorts
		{
			get			
			{
				// Needs no open port, so port names can be listed before Open.
				return GetSystemPorts();				
			}			
		}
				
		/// <summary>
		/// The number of the serial port.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public int PortNumber {
			get		
			{
				// Throws when the port is closed. Close resets the cached value to 0.
				pPortNumber = GetPortNumber();
				return pPortNumber;
			}			
		}

		/// <summary>
		/// Number of serial ports present on the system.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public int PortCount {
			get		
			{
				// Needs no open port.
				return (int)SPM_GetPortCount();
			}			
		}
		
		/// <summary>
		/// Indicates whether serial port is opened.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public bool IsOpen {
			get		
			{
				// Also refreshes the cached pIsOpen from the native state, which CheckPort then
				// relies on.
				pIsOpen = CPC_IsOpen(serialPortHandle);
				return pIsOpen;
			}
		}
		
		/// <summary>
		/// Bytes send by the serial port.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public int BytesSent
		{
			get		
			{
				// Throws when the port is closed. The native uint counter is cast unchecked, so
				// 2147483648 bytes reads as -2147483648.
				return GetBytesSent();
			}
		}		
		
		/// <summary>
		/// Bytes received by the serial port.
		/// </summary>
		[CategoryAttribute("DotNetSerial"),
		BrowsableAttribute(false)]
		public int BytesReceived
		{
			get		
			{
				return GetBytesReceived();
			}
		}
		#endregion

		#region baseserial externals

		[StructLayout(LayoutKind.Sequential)]
		private struct TrialModeData {
			public bool enabled;
			public uint limit;
			public bool unitActive;
		}

		/// <summary>
		/// Sequential layout must match the native structure field for field. Each bool marshals as
		/// a 4-byte Win32 BOOL.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct BaseData {		
			public TrialModeData trialMode;
			public CallbackObject readCBO;
			public CallbackObject writeCBO;
			public CallbackObject serverCBO;
			public CallbackObject eventCBO;
		}

		/// <summary>
		/// data is marshalled as exactly 20 inline bytes. Changing SizeConst shifts every field
		/// after it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct CallbackObject {
			public IntPtr sender;
			public IntPtr notify;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=20)]
			public byte[] data;
			public uint size;
			
			public bool result;			
			public uint event_;
			public uint serverByte;			
		}

		/// <summary>
		/// With no CharSet given, string and StringBuilder parameters marshal as ANSI. bool results
		/// marshal as a 4-byte BOOL.
		/// </summary>
		[DllImport("CPCBase.dll")] static extern uint CPC_GetTrialLimit();
		[DllImport("CPCBase.dll")] static extern bool CPC_IsTrialLimitExceeded();		
		[DllImport("CPCBase.dll")] static extern IntPtr CPC_Create();
		[DllImport("CPCBase.dll")] static extern void CPC_Destroy(IntPtr hCPC);				 
		[DllImport("CPCBase.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall)] static extern IntPtr 
		CPC_GetBaseData(IntPtr hCPC);
		[DllImport("CPCBase.dll")] static extern bool CPC_Open(IntPtr hCPC, uint port, 
			uint baudRate, byte byteSize, byte parity, byte stopBits);
		[DllImport("CPCBase.dll")] static extern bool CPC_OpenByName(IntPtr hCPC, string portName, 
			uint baudRate, byte byteSize, byte parity, byte stopBits); 
		[DllImport("CPCBase.dll")] static extern bool CPC_Close(IntPtr hCPC);
		[DllImport("CPCBase.dll")] static extern void CPC_Reset(IntPtr hCPC);
		[DllImport("CPCBase.dll")] static extern bool CPC_IsOpen(IntPtr hCPC);
		[DllImport("CPCBase.dll")] static extern bool CPC_Read(IntPtr hCPC, IntPtr data, int size, uint timeout);
		[DllImport("CPCBase.dll")] static extern bool CPC_ReadString(IntPtr hCPC, StringBuilder str, uint timeout);
		[DllImport("CPCBase.dll")] static extern bool CPC_ReadDelimitedString(IntPtr hCPC, 
			StringBuilder str, byte delimiter, uint timeout);
		[DllImport("CPCBase.dll")] static extern uint CPC_ReadExisting(IntPtr hCPC, IntPtr data);
		[DllImport("CPCBase.dll")] static extern bool CPC_PutByte(IntPtr hCPC, byte data);
		[DllImport("CPCBase.dll")] static extern bool CPC_Write(IntPtr hCPC, IntPtr data, int size, uint timeout);
		[DllImport("CPCBase.dll")] static extern bool CPC_WriteString(IntPtr hCPC, string str, uint timeout);
		[DllImport("CPCBase.dll")] static extern bool CPC_WriteHexString(IntPtr hCPC, string hexStr, uint timeout); 
		[DllImport("CPCBase.dll")] static extern void CPC_ResetStats(IntPtr hCPC);
		[DllImport("CPCBase.dll")] static extern uint CPC_GetBytesSent(IntPtr hCPC);
		[DllImport("CPCBase.dll")] static extern uint CPC_GetBytesReceived(IntPtr hCPC);		
		[DllImport("CPCBase.dll")] static extern uint CPC_GetErrorStatus(IntPtr hCPC);		
		[DllImport("CPCBase.dll")] static extern uint CPC_WaitEventInfinite(IntPtr hCPC);						
		[DllImport("CPCBase.dll")] static extern void CPC_ClearTxBuffer(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern void CPC_ClearRxBuffer(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetBaudRate(IntPtr hCPC, uint baudRate);				
		[DllImport("CPCBase.dll")] static extern uint CPC_GetBaudRate(IntPtr hCPC);								
		[DllImport("CPCBase.dll")] static extern bool CPC_SetByteSize(IntPtr hCPC, byte byteSize);				
		[DllImport("CPCBase.dll")] static extern byte CPC_GetByteSize(IntPtr hCPC);								
		[DllImport("CPCBase.dll")] static extern bool CPC_SetParity(IntPtr hCPC, byte parity);				
		[DllImport("CPCBase.dll")] static extern byte CPC_GetParity(IntPtr hCPC);								
		[DllImport("CPCBase.dll")] static extern bool CPC_SetStopBits(IntPtr hCPC, byte stopBits);				
		[DllImport("CPCBase.dll")] static extern byte CPC_GetStopBits(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetEventChar(IntPtr hCPC, byte eventChar);				
		[DllImport("CPCBase.dll")] static extern byte CPC_GetEventChar(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetXonChar(IntPtr hCPC, byte xOnChar);				
		[DllImport("CPCBase.dll")] static extern byte CPC_GetXonChar(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetXoffChar(IntPtr hCPC, byte xOffChar);				
		[DllImport("CPCBase.dll")] static extern byte CPC_GetXoffChar(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetXonXoffHandShake(IntPtr hCPC, bool on);					
		[DllImport("CPCBase.dll")] static extern uint CPC_GetPortNumber(IntPtr hCPC);				 				
		[DllImport("CPCBase.dll")] static extern IntPtr CPC_GetPortHandle(IntPtr hCPC);				 				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetRxBufferSize(IntPtr hCPC, uint rxSize);				
		[DllImport("CPCBase.dll")] static extern uint CPC_GetRxBufferSize(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetTxBufferSize(IntPtr hCPC, uint txSize);				
		[DllImport("CPCBase.dll")] static extern uint CPC_GetTxBufferSize(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern uint CPC_GetRQUsedBytes(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern uint CPC_GetTQUsedBytes(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetBreak(IntPtr hCPC, bool on);				
		[DllImport("CPCBase.dll")] static extern bool CPC_GetBreak(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetDTR(IntPtr hCPC, bool on);				
		[DllImport("CPCBase.dll")] static extern bool CPC_GetDTR(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetDTRHandshake(IntPtr hCPC, bool on); 				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetRTS(IntPtr hCPC, bool on);				
		[DllImport("CPCBase.dll")] static extern bool CPC_GetRTS(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_SetRTSHandshake(IntPtr hCPC, bool on);
		[DllImport("CPCBase.dll")] static extern bool CPC_GetCD(IntPtr hCPC);					
		[DllImport("CPCBase.dll")] static extern bool CPC_GetCTS(IntPtr hCPC);				
		[DllImport("CPCBase.dll")] static extern bool CPC_GetDSR(IntPtr hCPC);					
		[DllImport("CPCBase.dll")] static extern bool CPC_GetRing(IntPtr hCPC);					
		[DllImport("CPCBase.dll")] static extern uint SPM_GetPortCount();
		[DllImport("CPCBase.dll")] static extern void SPM_BeginGetPorts();
		[DllImport("CPCBase.dll")] static extern bool GetNextPort(StringBuilder str); 
		#endregion
		
		#region private members
		private System.ComponentModel.Container components = null;
		private string exWriteException = "Cannot write to specified port.";
		private string exReadException = "Cannot read from specified port.";
		private string exInitException = "Serial port can not be initialized properly.";
		private string exCannotOpenPort = "Port can not be opened.";
		private string exPortAlreadyOpen = "Port already open";
		private string exPortClosed = "Can not perform the operation. Port is closed.";
		private static string dnspVersion = "1.7.7.100";				
		private Thread	ListenerThread;
		private ThreadStart threadStart;					
		private IntPtr serialPortHandle;				 	
		private int pBaudRate = 115200;
		private int pByteSize = 8;
		private Parity pParityBit = Parity.NOPARITY;
		private HandShake pHandShake = HandShake.None;
		private StopBits pStopBit = StopBits.ONESTOPBIT;
		private int pPortNumber;
		private int pRQUsedBytes = 0;
		private int pTQUsedBytes = 0;	
		private char pEventChar = '\r';
		private char pXonChar;
		private char pXoffChar;	
		private int pTxBufferSize = 4096;
		private int pRxBufferSize = 4096;
		private IntPtr pPortHandle;
		private bool pRing = false;
		private bool pDTREnabled = false;
		private bool pRTSEnabled = false;
		private bool pSetBreak = false;
		private bool pCD = false;
		private bool pCTS = false;
		private bool pDSR = false;
		private bool pIsOpen = false;
		private bool is_disposed = false;
		private ComPortStats portStats;
		#endregion

		/// <summary>
		/// Component constructor.
		/// </summary>
		public DotNetSerialPort() {
			// Win32 handle to the current serial port.
			if (this.DesignMode != true) {				
				// One native object per component instance. Every CPC_ call goes through this
				// handle, and Dispose destroys it. When DesignMode is true the handle stays
				// IntPtr.Zero.
				serialPortHandle = CPC_Create();				
				portStats.bytesReceived = 0;
				portStats.bytesSent = 0;		
			}
		}

		/// <summary>
		/// Returns the version string of the DotNetSerialPort component.
		/// </summary>
		/// <returns>The version string.</returns>
		public string GetVersionString() {					
			return dnspVersion;
		}
		
		#region private helper funcions			
		private int GetPortNumber()	{
			if (!CheckPort()) return 0;	
			pPortNumber = (int)CPC_GetPortNumber(serialPortHandle);	
			return pPortNumber; 
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ComPortStats {
			public uint bytesSent;
			public uint bytesReceived;
		}
		
		/// <summary>
		/// Returns the error status.
		/// </summary>		
		public uint GetLineStatusError(ref bool parityError, ref bool framingError,ref bool overrunError) {			
			// These match the Win32 CE_ communication error bits.
			const uint CE_OVERRUN =	0x0002;
			const uint CE_RXPARITY = 0x0004;
			const uint CE_FRAME	=	0x0008;
			// All three ref flags are overwritten on every call. The full mask is returned, so
			// other bits stay visible to the caller. For example, 0x000A sets overrunError and
			// framingError and clears parityError.
			if (!CheckPort()) return 0;	
			uint errorInfo;
			errorInfo = CPC_GetErrorStatus(serialPortHandle);
			if ((errorInfo & CE_OVERRUN) != 0) {
				overrunError = true;
			}
			else {
				overrunError = false;
			}
			if((errorInfo & CE_RXPARITY) != 0) {
				parityError = true;
			}
			else {
				parityError = false;
			}
			if((errorInfo & CE_FRAME) != 0) {
				framingError = true;
			}
			else {
				framingError = false;
			}
			return errorInfo;				
		}

		private IntPtr GetPortHandle() {
			if (!CheckPort())
				return IntPtr.Zero;
			return CPC_GetPortHandle(serialPortHandle);
		}
		
		/// <summary>
		/// This function terminates all pending read and write operations on the serial port, 
		/// closes the communication resources, 
		/// and frees the internal resources used by the serial port on the system. 
		/// This function then attempts to revive the port so that it can be used again.
		/// </summary>	
		public void Reset() {						
			// Throws when the port is closed rather than returning silently.
			if (!CheckPort())
				return;
			CPC_Reset(serialPortHandle);
		}
		#endregion	
			
		#region public members

		/// <summary>
		/// Writes data to the communications port.
		/// </summary>		
		/// <param name="data">The buffer to write.</param>
		/// <param name="vtimeout">Timeout time.</param>
		/// <returns>The data was written sucessfully or not.</returns>
		public bool Write(byte[] data, int vtimeout) {
			// Returns false only under the trial limit. Other failures throw.
			if (LimitExceeded()) 
				return false;
			if (!CheckPort()) 
				return false;			
			bool retValue;
			// A timeout of -1 becomes 0xFFFFFFFF, the value the overloads without a timeout pass.
			// Other negative values wrap around, so -2 becomes 0xFFFFFFFE.
			uint internalTimeout = 0xFFFFFFFF;
			int dataLength = data.Length;
			// CPC_Write takes a raw pointer, so the bytes are first copied to unmanaged memory. A
			// null array throws NullReferenceException at data.Length above.
			IntPtr ptData = Marshal.AllocHGlobal(dataLength);
			Marshal.Copy(data, 0, ptData, dataLength);
			if(vtimeout != -1) 
				internalTimeout = (uint)vtimeout;			
						
			retValue = CPC_Write(serialPortHandle, ptData, dataLength, internalTimeout);
			// Freed before the result is checked, so the buffer is released on both the success
			// and the failure path.
			Marshal.FreeHGlobal(ptData);
			if(retValue == false) 
				throw new SerialPortException(exWriteException);			
			return retValue;
		}

		/// <summary>
		/// Write a byte to the communications port.
		/// </summary>
		/// <param name="data">The data byte.</param>
		/// <returns>Byte was written sucessfully or not.</returns>
		public bool WriteByte(byte data) {
			bool retValue = false;
			if (LimitExceeded()) 
				return false;
			if (!CheckPort()) 
				return false;	
			retValue = CPC_PutByte(serialPortHandle, data);
			if(retValue == false)
				throw new SerialPortException(exWriteException);
			return retValue;
		}
		
		/// <summary>
		/// Writes string to the communications port.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <returns>string was written sucessfully or not.</returns>
		public bool WriteString(string str) {
			bool retValue = false;
			if (LimitExceeded()) 
				return false;
			if(!CheckPort())
				return false;			
			// A native failure comes back as false here, whereas the overload with a timeout
			// throws. The wait value is 0xFFFFFFFF.
			retValue = CPC_WriteString(serialPortHandle, str, 0xFFFFFFFF);
			return retValue;			
		}

		/// <summary>
		/// Writes string to the communications port.
		/// </summary>
		/// <param name="str">String to write.</param>
		/// <param name="vtimeout">Timeout time.</param>
		/// <returns>String was written sucessfully or not.</returns>
		public bool WriteString(string str, int vtimeout) {			
			CPC_GetTrialLimit();
			if (LimitExceeded()) 
				return false;
			if (!CheckPort()) 
				return false;
			bool retValue;
			uint internalTimeout = 0xFFFFFFFF;
			if(vtimeout != -1) 
				internalTimeout = (uint)vtimeout;
			retValue = CPC_WriteString(serialPortHandle, str, internalTimeout);
			if(retValue == false)
				throw new SerialPortException(exWriteException);
			return retValue;
		}

		/// <summary>
		/// Writes string as hexadecimal to the communications port.
		/// </summary>
		/// <param name="hexStr">String to write.</param>
		/// <returns>String was written sucessfully or not.</returns>
		public bool WriteHexString(string hexStr) {
			if (LimitExceeded()) 
				return false;
			if (!CheckPort()) 
				return false;
			bool retValue = CPC_WriteHexString(serialPortHandle, hexStr, 0xFFFFFFFF);
			if(retValue == false)
				throw new SerialPortException(exWriteException);
			return retValue;
		}

		/// <summary>
		/// Writes string as hexadecimal to the communications port.
		/// </summary>
		/// <param name="hexStr">String to write.</param>
		/// <param name="vtimeout">Timeout time.</param>
		/// <returns>String was written sucessfully or not.</returns>
		public bool WriteHexString(string hexStr, int vtimeout) {
			if (LimitExceeded()) 
				return false;
			if (!CheckPort()) 
				return false;
			bool retValue;
			uint internalTimeout = 0xFFFFFFFF;
			if(vtimeout != -1) 
				internalTimeout = (uint)vtimeout;
			retValue = CPC_WriteHexString(serialPortHandle, hexStr, internalTimeout);
			if(retValue == false)
				throw new SerialPortException(exWriteException);
			return retValue;
		}

		/// <summary>
		/// Reads data from a port in nonoverlapping mode.
		/// </summary>
		/// <param name="size">Number of bytes to read.</param>
		/// <returns>Data from the buffer.(in byte array)</returns>
		public byte[] Read(int size) {				
			return Read(size, -1);
		}

		/// <summary>
		/// Reads data from a port in nonoverlapping mode.
		/// </summary>
		/// <param name="size">Number of bytes to read.</param>
		/// <param name="timeout">Timeout</param>
		/// <returns>Data from the buffer.(in byte array)</returns>		
		public byte[] Read(int size, int timeout) {
			if (LimitExceeded()) 
				return null;
			if (!CheckPort()) 
				return null;						
			bool retValue;
			// A negative size throws OverflowException here. The returned array always has exactly
			// size elements.
			byte[] dataByte = new byte[size];
			uint internalTimeout = 0xFFFFFFFF;
			if(timeout != -1) 
				internalTimeout = (uint)timeout;			
			IntPtr ptData = Marshal.AllocHGlobal(size); 
			retValue = CPC_Read(serialPortHandle, ptData, size, internalTimeout);
			// Copied before the result is checked. On failure the exception below means the caller
			// never sees this array.
			Marshal.Copy(ptData, dataByte, 0, size);		
			Marshal.FreeHGlobal(ptData);
			if(retValue == false) 
				throw new SerialPortException(exReadException);				
			return dataByte;						
		}	

		/// <summary>
		/// Reads all data from a port in nonoverlapping mode.
		/// </summary>		
		/// <returns>Data from the buffer.(in byte array)</returns>		
		public byte[] Read() {						
			bool retValue = false;					
			if (LimitExceeded()) 
				return null;
			if (!CheckPort()) 
				return null;
			// Reads exactly the count queued at this moment, with timeout 0. Bytes that arrive
			// afterwards stay queued for the next call.
			int size = RQUsedBytes;
			if(size != 0) {
				IntPtr ptData = Marshal.AllocHGlobal(size);
				retValue = CPC_Read(serialPortHandle, ptData, size, 0);
				byte[] dataByte = new byte[size];
				Marshal.Copy(ptData, dataByte, 0, size);	
				Marshal.FreeHGlobal(ptData);		
				if (!retValue) 
					throw new SerialPortException(exReadException);
				return dataByte;			
			}
			// An empty queue gives an empty array, not null.
			return new byte[0];
		}
		
		/// <summary>
		/// Reads all data from a port in nonoverlapping mode.
		/// </summary>		
		/// <returns>String from the buffer.</returns>		
		public string ReadString() {	
			// Returns null rather than an empty string when nothing is queued.
			byte[] tmp = Read();							
			if (tmp.Length == 0) 
				return null;		
			// ASCII decoding turns every byte above 0x7F into '?', so 0xE9 comes back as "?".
			System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
			return ascii.GetString(tmp);								
		}

		/// <summary>
		/// Reads string from a port in nonoverlapping mode.
		/// </summary>
		/// <param name="size">Number of bytes to read.</param>
		/// <returns>String from the buffer.</returns>		
		public string ReadString(int size) {	
			byte[] tmp = Read(size);							
			// Read(size) returns exactly size bytes, so this is null only when size is 0.
			if (tmp.Length == 0) 
				return null;		
			System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
			return ascii.GetString(tmp);								
		}

		/// <summary>
		/// Reads string from a port in nonoverlapping mode.
		/// </summary>
		/// <param name="size">Number of bytes to read.</param>
		/// <param name="timeout">Timeout.</param>
		/// <returns>String from the buffer.</returns>		
		public string ReadString(int size, int timeout) {			
			byte[] tmp = Read(size, timeout);							
			if (tmp.Length == 0) 
				return null;
			System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
			return ascii.GetString(tmp);			
		}		
		
		/// <summary>
		/// Body of the listener thread started by Init. Every component event is raised from here,
		/// so handlers run on this thread, not on the thread that opened the port. The loop ends
		/// only when CPC_WaitEventInfinite returns 0.
		/// </summary>
		private void BaseListener() {
			// These match the Win32 EV_ event mask bits.
			const int EV_RXCHAR = 0x0001;
			const int EV_RXFLAG = 0x0002;
			const int EV_TXEMPTY = 0x0004;
			const int EV_CTS = 0x0008;
			const int EV_DSR = 0x0010;
			const int EV_RLSD = 0x0020;
			const int EV_BREAK = 0x0040;
			const int EV_ERR = 0x0080;
			const int EV_RING = 0x0100;
			bool isListen = true;			
			while(isListen) {
				// Blocks until the native object reports one or more events as a bit mask. A
				// handler that blocks holds back every later event.
				int eventStatus = (int)CPC_WaitEventInfinite(serialPortHandle);
				if(eventStatus == 0)
					isListen = false;					
				else {			
					// Each set bit is dispatched on its own, lowest bit first. A status of 0x0005
					// raises DataReceived and then OutputBufferEmpty. Bits with no matching case
					// are passed over.
					for(int i = 0; i < 32; i++) {
						int mask = 1 << i;						
						if((mask & eventStatus) != 0) {
							// Only one bit is left after masking, so the switch value always
							// equals mask.
							switch (mask & eventStatus)	{
								case EV_BREAK: 
									OnBreakSignalReceived();
									break;
								case EV_CTS: 
									OnCTSToggled();
									break;
								case EV_DSR: 
									OnDSRToggled();
									break;
								case EV_ERR: 
									OnLineStatusErrorOccured();
									break;
								case EV_RING: 
									OnRingEvent();
									break;
								case EV_RLSD: 
									OnCDToggled();
									break;
								case EV_RXCHAR: 
									OnDataReceived();
									break;
								case EV_RXFLAG: 
									OnEventCharReceived();
									break;
								case EV_TXEMPTY: 
									OnOutputBufferEmpty();
									break;							
							}
						}
					}
				}	
			}			
		}
		
		/// <summary>
		/// Applies the handshake and buffer settings to the newly opened port, then starts the
		/// listener. Open calls it only after CPC_OpenByName succeeds.
		/// </summary>
		private void Init() {			
			bool isOk = true;			
			// Exactly one of the three flow-control modes is switched on. HandShake.None and any
			// undefined value switch all three off.
			switch (pHandShake) {
				case HandShake.DTR_Handshake: 
					// The non-short-circuiting &= runs every call even after an earlier one fails.
					// isOk records whether any of them failed.
					isOk &= CPC_SetDTRHandshake(serialPortHandle, true);		
					isOk &= CPC_SetRTSHandshake(serialPortHandle, false);
					isOk &= CPC_SetXonXoffHandShake(serialPortHandle, false);	
					break;							
				case HandShake.RTS_Handshake:  
					isOk &= CPC_SetDTRHandshake(serialPortHandle, false);		
					isOk &= CPC_SetRTSHandshake(serialPortHandle, true);
					isOk &= CPC_SetXonXoffHandShake(serialPortHandle, false);						
					break;							
				case HandShake.XonXoff_Handshake: 
					isOk &= CPC_SetDTRHandshake(serialPortHandle, false);		
					isOk &= CPC_SetRTSHandshake(serialPortHandle, false);
					isOk &= CPC_SetXonXoffHandShake(serialPortHandle, true);						
					break;
				default: 
					isOk &= CPC_SetDTRHandshake(serialPortHandle, false);		
					isOk &= CPC_SetRTSHandshake(serialPortHandle, false);
					isOk &= CPC_SetXonXoffHandShake(serialPortHandle, false);						
					break;
			}
			// The getters query the native object, so these lines re-apply the sizes it currently
			// holds.
			CPC_SetRxBufferSize(serialPortHandle, (uint)RxBufferSize);
			CPC_SetTxBufferSize(serialPortHandle, (uint)TxBufferSize);
			// Thrown before the listener thread is created, so no events are raised after a failed
			// handshake setup.
			if(isOk == false)
				throw new SerialPortException(exInitException);
			// A new Thread is a foreground thread by default. It keeps the process alive until the
			// listener loop returns.
			threadStart = new ThreadStart(this.BaseListener);
			ListenerThread = new Thread(threadStart);
			ListenerThread.Start();			
		}			

		/// <summary>
		/// Once the native trial limit is exceeded, every I/O call shows a modal message box. It
		/// blocks the calling thread until the box is dismissed, then the call returns false or
		/// null without throwing.
		/// </summary>
		private bool LimitExceeded() {
			bool retValue = CPC_IsTrialLimitExceeded();
			if (retValue) {
				System.Windows.Forms.MessageBox.Show("Order the full version of" +
					" DotNetSerialPort from www.serialvendor.example","DotNetSerialPort Trial Mode Limitation");
			}
			return retValue;
		}

		/// <summary>
		/// Opens a serial port with default settings.
		/// </summary>
		/// <param name="port">Number of the port.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(int port) {
			// Uses the values last stored by the property setters or by a previous successful
			// Open.
			return Open(port, pBaudRate, (byte)pByteSize, 
				pParityBit, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate.
		/// </summary>
		/// <param name="port">Number of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(int port, int baudRate) {
			return Open(port, baudRate, (byte)pByteSize, pParityBit, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate, data bits.
		/// </summary>
		/// <param name="port">Number of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <param name="byteSize">Number of bits per byte,5-8.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(int port, int baudRate, int byteSize) {
			return Open(port, baudRate, byteSize, pParityBit, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate, data bits and parity bit.
		/// </summary>
		/// <param name="port">Number of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <param name="byteSize">Number of bits per byte,5-8.</param>
		/// <param name="parity">Parity scheme to be used.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(int port, int baudRate, int byteSize, Parity parity) {				
			return Open(port, baudRate, byteSize, parity, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate, data bits, parity bit and stop bit.
		/// </summary>
		/// <param name="port">Number of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <param name="byteSize">Number of bits per byte,5-8.</param>
		/// <param name="parity">Parity scheme to be used.</param>
		/// <param name="stopBit">Stop bit(s) to be used.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(int port, int baudRate, int byteSize, Parity parity, StopBits stopBit) {	
			// The number is appended to "COM", so 3 opens "COM3".
			return Open("COM" + port, baudRate, byteSize, parity, stopBit);
		}

		/// <summary>
		/// Opens a serial port.
		/// </summary>
		/// <param name="port">Name of the port.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(string port) {			
			return Open(port, pBaudRate, (byte)pByteSize, pParityBit, pStopBit);			
		}

		/// <summary>
		/// Opens a serial port with specified baud rate.
		/// </summary>
		/// <param name="port">Name of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(string port, int baudRate) {						
			return Open(port, baudRate, (byte)pByteSize, pParityBit, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate and data bits.
		/// </summary>
		/// <param name="port">Name of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <param name="byteSize">Number of bits per byte,5-8.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(string port, int baudRate, int byteSize) {			
			return Open(port, baudRate, byteSize, pParityBit, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate,data bits and parity bit.
		/// </summary>
		/// <param name="port">Name of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <param name="byteSize">Number of bits per byte,5-8.</param>
		/// <param name="parity">Parity scheme to be used.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(string port, int baudRate, int byteSize, Parity parity) {			
			return Open(port, baudRate, byteSize, parity, pStopBit);
		}

		/// <summary>
		/// Opens a serial port with specified baud rate,data bits,parity bit and stop bit.
		/// </summary>
		/// <param name="port">Number of the port.</param>
		/// <param name="baudRate">The baud rate in bits/sec.</param>
		/// <param name="byteSize">Number bits per byte,5-8.</param>
		/// <param name="parity">Parity scheme to be used.</param>
		/// <param name="stopBit">Stop bit(s) to be used.</param>
		/// <returns>Port is opened or not.</returns>
		public bool Open(string port, int baudRate, int byteSize, Parity parity, StopBits stopBit) {						
			// This checks the cached flag, not the native state. Close clears it.
			if (pIsOpen)
				throw new SerialPortException(exPortAlreadyOpen);
			// pIsOpen must be true before GetPortHandle runs below, because that goes through
			// CheckPort.
			pIsOpen = CPC_OpenByName(serialPortHandle, port, (uint)baudRate,
				(byte)byteSize, (byte)parity, (byte)stopBit);
			if (pIsOpen) {
				// Runs before the fields below are updated. It reads only pHandShake and the
				// buffer sizes, not the values passed to this call.
				Init();
				this.pBaudRate = baudRate;
				this.pByteSize = byteSize;
				this.pParityBit = parity;
				this.pStopBit = stopBit;
				pPortHandle = GetPortHandle();
			}
			else
				throw new SerialPortException(exCannotOpenPort);
			// Never false here, because a failed open throws instead.
			return pIsOpen;		
		}

		/// <summary>
		/// Closes the port,disables the events and closes the handle.
		/// </summary>
		/// <returns>Port was closed sucessfully or not.</returns>
		public bool Close() {						
			// Cleared before the native call. From here on every CheckPort-guarded member throws,
			// even if CPC_Close reports failure.
			pIsOpen = false;
			pPortNumber = 0;			
			return CPC_Close(serialPortHandle);
		}

		/// <summary>
		/// Adds any data that is currently in the transmit buffer of the communications port
		/// to the transmit queue and waits for all queued write operations to finish.
		/// </summary>
		public void ClearTxBuffer() {
			if (!CheckPort())
				return;					
			CPC_ClearTxBuffer(serialPortHandle);
		}

		/// <summary>
		/// Discards any data that is currently in the receive buffer of the communications port.
		/// </summary>
		public void ClearRxBuffer() {
			if (!CheckPort())
				return;						
			CPC_ClearRxBuffer(serialPortHandle);
		}

		/// <summary>
		/// Reset statistics.
		/// </summary>
		public void ResetStats() {
			if (!CheckPort())
				return;						
			// The counters are kept by the native object. portStats only caches the last values
			// read.
			CPC_ResetStats(serialPortHandle);
			
		}
		#endregion

		#region private members

		private int GetBaudRate() {		
			if (!CheckPort()) return 0;						
			return (int)CPC_GetBaudRate(serialPortHandle);
		}										   
					
		private bool SetBaudRate(int baudRate) {
			if (!CheckPort()) return false;						
			return CPC_SetBaudRate(serialPortHandle, (uint)baudRate);
		}		

		private StringCollection GetSystemPorts() {
			SPM_GetPortCount();
			// The capacity sets the size of the buffer GetNextPort may write into.
			StringBuilder buf = new StringBuilder(4096);
			// Restarts the native enumeration, so each call lists every port from the beginning.
			SPM_BeginGetPorts();
			StringCollection retValue = new StringCollection();
			while (GetNextPort(buf)) {
				// buf is reused, and ToString copies the current name before the next GetNextPort
				// overwrites it.
				retValue.Add(buf.ToString());
			}

			return retValue;
		}

		/// <summary>
		/// Throws SerialPortException when the port is not open, so it either returns true or does
		/// not return at all. Only the cached pIsOpen is consulted.
		/// </summary>
		private bool CheckPort() {
			if (!pIsOpen)
				throw new SerialPortException(exPortClosed);
			return true;
		}

		private int GetBytesSent() {
			if (!CheckPort()) return 0;
			portStats.bytesSent = CPC_GetBytesSent(serialPortHandle);
			return (int)portStats.bytesSent;
		}		

		private int GetBytesReceived() {
			if (!CheckPort()) return 0;
			portStats.bytesReceived = CPC_GetBytesReceived(serialPortHandle);	
			return (int)portStats.bytesReceived;
		}
		#endregion

		/// <summary>
		/// Releases the resources used by the component.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing) {			
			// Guarded so a second Dispose, or the finalizer after an explicit Dispose, does
			// nothing.
			if(!is_disposed)	{
				if (disposing && components != null) {					
					components.Dispose();
				}
				base.Dispose(disposing);
				// This queries the native object, not the cached flag.
				if (IsOpen) {
					Close();
					ListenerThread.Abort();
				}
				// Runs whether or not the port was open, including when called from the finalizer.
				CPC_Destroy(serialPortHandle);
				is_disposed = true;
			}
		}
		
		/// <summary>
		/// Finalizer.
		/// </summary>
		~DotNetSerialPort() {
			// disposing is false, so components are left alone. The port is still closed and the
			// native object destroyed.
			Dispose(false);
		}	
	}
}
