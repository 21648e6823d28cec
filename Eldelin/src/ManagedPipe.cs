/*
 * Joins two one-way Windows named pipes into a two-way channel of byte streams. A server creates
 * \\.\pipe\Send_<name> for writing and \\.\pipe\Receive_<name> for reading. A client opens the
 * same pair the other way round, so each side's write stream feeds the other side's read stream.
 * Calls go in this order: construct, Open, then WaitForClientToConnect on the server, then use
 * ReadStream and WriteStream, and finally Dispose, which closes the streams before the handles.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace Eldelin
{

	/*
    * Implementation for inter process communications */

    public class ManagedPipe : IDisposable {
		[DllImport ("Kernel32.dll", EntryPoint="CreateNamedPipe", SetLastError=true)]
		private static extern SafeFileHandle CreateNamedPipe (string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufferSize, uint inBufferSize, uint defaultTimeOut, IntPtr securityAttributes);

		[DllImport ("Kernel32.dll", EntryPoint="CreateFile", SetLastError=true)]
		private static extern SafeFileHandle CreateFile (string name, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport ("Kernel32.dll", EntryPoint="ConnectNamedPipe", SetLastError=true)]
		private static extern int ConnectNamedPipe (SafeFileHandle namedPipe, IntPtr overlapped);

		/// <summary>
		/// Values of the Win32 open-mode and pipe-mode flags passed to CreateNamedPipe and
		/// CreateFile.
		/// </summary>
		protected const int PIPE_ACCESS_INBOUND  = 0x00000001;
		protected const int PIPE_ACCESS_OUTBOUND = 0x00000002;
		protected const int FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
		protected const int PIPE_TYPE_BYTE		= 0x00000000;
		protected const int PIPE_READMODE_BYTE	= 0x00000000;
		protected const int PIPE_WAIT			= 0x00000000;
		protected const int PIPE_NOWAIT			= 0x00000001;
		protected const uint GENERIC_READ		= 0x80000000;
		protected const uint GENERIC_WRITE		= 0x40000000;
		protected const int OPEN_EXISTING		= 3;

		/// <summary>
		/// On the server _hSendPipe is the Send_ pipe; on the client it is the Receive_ pipe,
		/// opened for writing.
		/// </summary>
		protected SafeFileHandle _hSendPipe	= null;
		protected SafeFileHandle _hReceivePipe = null;
		/// <summary>
		/// Plain FileStreams over the two handles, null until Open succeeds.
		/// </summary>
		protected Stream _textReader		= null;
		protected Stream _textWriter		= null;
		protected bool _disposed			= false;
		protected string _name;
		protected ManagedPipeType _type;
		protected BlockingMode _blockingMode;
		protected uint _inputBufferSize;
		protected uint _outputBufferSize;

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public ManagedPipeType Type
		{
			get
			{
				return _type;
			}
		}

		public BlockingMode BlockingMode
		{
			get
			{
				return _blockingMode;
			}
		}

		public uint InputBufferSize
		{
			get
			{
				return _inputBufferSize;
			}
		}

		public uint OutputBufferSize
		{
			get
			{
				return _outputBufferSize;
			}
		}

		/// <summary>
		/// Only stores the settings; no pipe exists until Open.
		/// </summary>
		public ManagedPipe (string name, ManagedPipeType type, BlockingMode blockingMode, uint inputBufferSize, uint outputBufferSize)
		{
			_name = name;
			_type = type;
			_blockingMode = blockingMode;
			_inputBufferSize = inputBufferSize;
			_outputBufferSize = outputBufferSize;
		}

		/// <summary>
		/// If creation throws a Win32Exception, no streams are made, and any handle already created
		/// is left for Dispose to close.
		/// </summary>
		public void Open ()
		{	
			if (_type == ManagedPipeType.Server)
				CreateServer ();
			else
				CreateClient ();

			_textReader = new FileStream (_hReceivePipe, FileAccess.Read);
			_textWriter = new FileStream (_hSendPipe, FileAccess.Write);
		}

		public Stream ReadStream
		{
			get
			{
				return _textReader;
			}
		}

		public Stream WriteStream
		{
			get
			{
				return _textWriter;
			}
		}

		/// <summary>
		/// Blocks on the Send_ pipe until a client opens it, when the pipe is in wait mode; the
		/// Receive_ pipe is not waited on here.
		/// </summary>
		public void WaitForClientToConnect ()
		{
			if (_type != ManagedPipeType.Server)
				throw new InvalidOperationException ("WaitForClientToConnect() is not a valid call for a non Server pipe.");

            ConnectNamedPipe (_hSendPipe, IntPtr.Zero);
		}
		
		public void Dispose()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Guarded by _disposed, so repeated calls do nothing. From the finalizer (disposing false)
		/// only the flag is set, because the streams and SafeFileHandles finalize themselves.
		/// </summary>
		private void Dispose (bool disposing)
		{
			if (_disposed == false)
			{
				if (disposing)
				{
					if (_textReader != null)
						_textReader.Dispose ();
					if (_textWriter != null)
						_textWriter.Dispose ();
					if (_hSendPipe != null)
						_hSendPipe.Dispose ();
					if (_hReceivePipe != null)
						_hReceivePipe.Dispose ();

                    _hSendPipe = null;
					_hReceivePipe = null;
				}
				_disposed = true;
			}
		}

		~ManagedPipe ()
		{
			Dispose (false);
		}

        /// <summary>
        /// Max instances is 1, so a second server with the same name fails here with a
        /// Win32Exception. Both pipes get the output size and then the input size as their buffer
        /// sizes.
        /// </summary>
        protected void CreateServer ()
        {
			uint			mode = 0;
			if (_blockingMode == BlockingMode.NoWait)
				mode = PIPE_NOWAIT;
			else
				mode = PIPE_WAIT;
			// Create upstream pipe
			_hSendPipe = CreateNamedPipe (@"\\.\pipe\" + "Send_" + _name, 
				PIPE_ACCESS_OUTBOUND, 
				mode, 
				1,
				_outputBufferSize,
			   	_inputBufferSize,
				0,
				IntPtr.Zero);

			if (_hSendPipe.IsInvalid)
				throw new Win32Exception (Marshal.GetLastWin32Error ());

			// Create Downstream Pipe
			_hReceivePipe = CreateNamedPipe (@"\\.\pipe\" + "Receive_" + _name, 
				PIPE_ACCESS_INBOUND, 
				mode,
				1,
			   	_outputBufferSize,
				_inputBufferSize,
				0,
				IntPtr.Zero);

			if (_hReceivePipe.IsInvalid)
				throw new Win32Exception (Marshal.GetLastWin32Error ());
        }

		/// <summary>
		/// OPEN_EXISTING makes this throw a Win32Exception unless the server has already created
		/// both pipes.
		/// </summary>
		protected void CreateClient ()
		{
			// Client pipes around the reverse of the Server
			_hSendPipe = CreateFile (@"\\.\pipe\" + "Receive_" + _name,
				GENERIC_WRITE,
				0,
				IntPtr.Zero,
				OPEN_EXISTING,
				0,
				IntPtr.Zero);

			if (_hSendPipe.IsInvalid)
				throw new Win32Exception (Marshal.GetLastWin32Error ());

			_hReceivePipe = CreateFile (@"\\.\pipe\" + "Send_" + _name,
				GENERIC_READ,
				0,
				IntPtr.Zero,
				OPEN_EXISTING,
				0,
				IntPtr.Zero);

			if (_hReceivePipe.IsInvalid)
				throw new Win32Exception (Marshal.GetLastWin32Error ());
		}

	}

}  // namespace Eldelin

// ManagedPipe.cs eof
