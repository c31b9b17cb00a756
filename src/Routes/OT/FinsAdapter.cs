using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
	/// <summary>
	/// Omron FINS adapter for industrial OT communication.
	/// Supports both FINS/TCP (port 9600) and FINS/UDP (port 9600) protocols.
	/// Default protocol is TCP. Use WITH PROTOCOL UDP for UDP mode.
	///
	/// FINS Address Syntax:
	///   DM100         - Word at DM address 100
	///   DM100.0       - Bit 0 of DM address 100
	///   CIO200.05     - Bit 5 of CIO address 200
	///   WR50.15       - Bit 15 of WR address 50
	///
	/// Memory Area Codes:
	///   DM (0x82) - Data Memory
	///   CIO (0xB0) - Core I/O
	///   WR (0xB1) - Work Area
	///   HR (0xB2) - Holding Relay
	///   AR (0xB3) - Auxiliary Relay
	///   EM (0xA0) - Extended Memory
	///   CNT (0x89) - Counter
	/// </summary>
	public class FinsAdapter : IOTAdapter
	{
		/// <summary>
		/// Worst-case wall-clock bound for one command: all attempts (each up to Timeout)
		/// plus the linear back-off between them (100ms × n for every retry n, i.e.
		/// 100 × Retries × (Retries + 1) / 2 ms across the run), plus a 2s margin.
		/// </summary>
		internal static int ComputeSafetyTimeoutMs(int retries, int timeoutSeconds)
		{
			// Each attempt may run for the full Timeout, so the bound covers Retries + 1 attempts
			// rather than Retries.
			var attempts = retries + 1;
			// Back-off before retry n is 100 × n ms, so the total is 100 × (1 + 2 + … + Retries).
			// With Retries = 2 and Timeout = 3 this gives 300 ms, and the method returns 3 × 3000
			// + 300 + 2000 = 11300 ms.
			var backoffMs = 100 * retries * (retries + 1) / 2;
			return attempts * timeoutSeconds * 1000 + backoffMs + 2000;
		}

		private readonly FinsConfig _config;
		private readonly string _routeName; // Route name for logging context
		private readonly object _connectionLock = new object();
		/// <summary>
		/// Only one FINS exchange or TCP (re)connect may run at a time. The SID counter and the
		/// shared stream both rely on this.
		/// </summary>
		private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Holds a read-modify-write sequence together, so two of them cannot interleave on one word.
		/// </summary>
		private readonly SemaphoreSlim _readModifyWriteLock = new SemaphoreSlim(1, 1);

		private TcpClient _tcpClient;
		private NetworkStream _networkStream;
		/// <summary>
		/// Zero until a handshake succeeds. Command builders read these only while
		/// _hasAssignedNodes is true.
		/// </summary>
		private byte _assignedClientNode = 0; // Node assigned by PLC in handshake
		private byte _assignedServerNode = 0; // PLC's server node assigned in handshake
		private bool _hasAssignedNodes = false; // Flag to track if handshake was successful

		private UdpClient _udpClient;
		private IPEndPoint _remoteEndPoint;

		private bool _isConnected = false;
		// Consecutive commands that failed at the transport level (every attempt
		// failed) with no reply in between. Once this reaches
		// UdpFailedCommandsBeforeDisconnected a UDP adapter reports itself as
		// disconnected, so the route reconnects on a fresh socket.
		internal const int UdpFailedCommandsBeforeDisconnected = 2;
		/// <summary>
		/// Read and written through Volatile/Interlocked because IsConnected reads it outside
		/// _commandLock. It is reset to 0 only when a reply is actually received.
		/// </summary>
		private int _consecutiveFailedCommands = 0;
		/// <summary>
		/// The most recent SID written into a command. It wraps past 255 and never takes the value
		/// 0 on the wire.
		/// </summary>
		private byte _lastSid = 0;

		// Hard cap on a FINS/TCP frame body (header at bytes 4..7 is the length of
		// everything after it). Real responses are far smaller; anything above this
		// means the stream is misaligned.
		internal const int MaxFinsTcpFrameLength = 8192;

		// Node-mismatch warnings are rate-limited to one per interval; the count
		// suppressed in between rides on the next emitted warning.
		internal static readonly TimeSpan NodeMismatchLogInterval = TimeSpan.FromSeconds(60);
		private readonly object _nodeMismatchLogLock = new object();
		/// <summary>
		/// Starting at MinValue makes the first node-mismatch warning always pass the rate limit.
		/// </summary>
		private DateTime _lastNodeMismatchLog = DateTime.MinValue;
		private int _suppressedNodeMismatches = 0;

		/// <summary>
		/// Name of the protocol
		/// </summary>
		public string ProtocolName => "OMRON FINS";

		/// <summary>
		/// Whether the protocol is currently connected to the device
		/// </summary>
		public bool IsConnected
		{
			get
			{
				lock (_connectionLock)
				{
					if (_config.Protocol == FinsProtocol.TCP)
					{
						// TcpClient.Connected reflects the last socket operation. _isConnected is
						// what DropTcpConnection clears, so both must hold.
						return _isConnected && _tcpClient?.Connected == true;
					}
					else
					{
						// UDP has no link state, so a run of failed commands stands in for a lost
						// connection. After two in a row the route sees false and reconnects.
						return _isConnected && _udpClient != null && System.Threading.Volatile.Read(ref _consecutiveFailedCommands) < UdpFailedCommandsBeforeDisconnected;
					}
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the FinsAdapter class
		/// </summary>
		public FinsAdapter(FinsConfig config, string routeName = "")
		{
			_config = config ?? throw new ArgumentNullException(nameof(config));
			_routeName = routeName;
		}

		/// <summary>
		/// Gets the log name including route name if available
		/// </summary>
		private string GetLogName()
		{
			return string.IsNullOrEmpty(_routeName) ? "FinsAdapter" : $"FinsAdapter ({_routeName})";
		}

		/// <summary>
		/// Connects to the OMRON FINS device
		/// </summary>
		public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
		{
			// Cancellation is checked before the try, so it propagates to the caller instead of
			// being logged and turned into false.
			cancellationToken.ThrowIfCancellationRequested();

			try
			{
				await Station.Logger.LogEventAsync(
					Logger.Level.Information,
					Logger.Outcome.Success,
					GetLogName(),
					nameof(ConnectAsync),
					$"Attempting to connect to OMRON FINS device at {_config.IP}:{_config.Port} using {_config.Protocol}");

				if (_config.Protocol == FinsProtocol.TCP)
				{
					return await ConnectTcpAsync(cancellationToken);
				}
				else
				{
					return await ConnectUdpAsync(cancellationToken);
				}
			}
			catch (Exception ex)
			{
				await Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ConnectAsync),
					$"Exception during FINS connection to {_config.IP}: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Connects using FINS/TCP protocol
		/// </summary>
		private async Task<bool> ConnectTcpAsync(CancellationToken cancellationToken)
		{
			// Serialize with command execution: the failure path disposes and nulls
			// _tcpClient, so a concurrent command must not use the stream meanwhile.
			await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				return await ConnectTcpLockedAsync().ConfigureAwait(false);
			}
			finally
			{
				_commandLock.Release();
			}
		}

		private async Task<bool> ConnectTcpLockedAsync()
		{
			lock (_connectionLock)
			{
				// Cleared first, so a command racing the reconnect fails fast on !_isConnected
				// rather than using the old stream.
				_isConnected = false;
				_hasAssignedNodes = false; // Reset any previous assignments
				// Clean up any existing TCP client and stream
				if (_networkStream != null)
				{
					try
					{
						_networkStream.Close();
						_networkStream.Dispose();
					}
					catch { }
					_networkStream = null;
				}

				if (_tcpClient != null)
				{
					try
					{
						_tcpClient.Close();
						_tcpClient.Dispose();
					}
					catch { }
					_tcpClient = null;
				}

				// Create new TCP client
				_tcpClient = new TcpClient();
				// The config Timeout is in seconds, and the socket timeouts take milliseconds.
				_tcpClient.ReceiveTimeout = _config.Timeout * 1000;
				_tcpClient.SendTimeout = _config.Timeout * 1000;
				_tcpClient.NoDelay = true;
				// Close with an immediate reset instead of lingering.
				_tcpClient.LingerState = new LingerOption(true, 0);
			}

			// Use CancellationTokenSource timeout to ensure we respect the timeout setting
			using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(_config.Timeout));

			try
			{
				// The token from connectCts enforces Timeout on the connect. Expiry surfaces as
				// OperationCanceledException and is handled below as a timeout.
				await _tcpClient.ConnectAsync(_config.IP, _config.Port, connectCts.Token);
			}
			catch (SocketException sockEx)
			{
				string hint = sockEx.SocketErrorCode == SocketError.ConnectionRefused
					? " Some Omron models (e.g., NX1P2) only support FINS/UDP — try WITH PROTOCOL UDP."
					: "";
				await Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ConnectTcpAsync),
					$"TCP connection to {_config.IP}:{_config.Port} failed — SocketError: {sockEx.SocketErrorCode} ({sockEx.Message}).{hint}");
				return false;
			}
			catch (OperationCanceledException)
			{
				await Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ConnectTcpAsync),
					$"TCP connection to {_config.IP}:{_config.Port} timed out after {_config.Timeout}s (no SYN-ACK received). Verify the PLC has FINS/TCP enabled on this port.");
				return false;
			}

			await Station.Logger.LogEventAsync(
				Logger.Level.Information,
				Logger.Outcome.Success,
				GetLogName(),
				nameof(ConnectTcpAsync),
				$"TCP socket connected to {_config.IP}:{_config.Port}. Starting FINS handshake...");

			lock (_connectionLock)
			{
				// The stream must exist before PerformFinsHandshake, which returns false when
				// _networkStream is null.
				_networkStream = _tcpClient.GetStream();
			}

			// Perform FINS handshake
			// NOTE: FINS handshake is mandatory - PLC will ignore read/write commands without it
			if (!await PerformFinsHandshake())
			{
				await Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ConnectTcpAsync),
					$"FINS handshake failed for {_config.IP}");
				lock (_connectionLock)
				{
					// Close the stream before the client so a pending read holding
					// this reference fails with an IOException.
					try { _networkStream?.Close(); } catch { }
					try { _tcpClient?.Close(); } catch { }
					_networkStream = null;
					_tcpClient = null;
				}
				return false;
			}

			lock (_connectionLock)
			{
				// Set only after the handshake succeeds. Without the node exchange the PLC ignores
				// read and write commands.
				_isConnected = true;
			}

			await Station.Logger.LogEventAsync(
				Logger.Level.Information,
				Logger.Outcome.Success,
				nameof(FinsAdapter),
				nameof(ConnectTcpAsync),
				$"Successfully connected to OMRON FINS device at {_config.IP} via TCP");
			return true;
		}

		/// <summary>
		/// Connects using FINS/UDP protocol
		/// </summary>
		private async Task<bool> ConnectUdpAsync(CancellationToken cancellationToken)
		{
			lock (_connectionLock)
			{
				try
				{
					_udpClient?.Dispose();
				}
				catch { }
				_udpClient = new UdpClient();
				// Same seconds-to-milliseconds conversion as the TCP socket timeouts.
				_udpClient.Client.ReceiveTimeout = _config.Timeout * 1000;
				_udpClient.Client.SendTimeout = _config.Timeout * 1000;

				_remoteEndPoint = new IPEndPoint(IPAddress.Parse(_config.IP), _config.Port);
				// After Connect, the socket accepts datagrams only from this endpoint.
				// ReceiveAsync therefore sees replies from the PLC alone.
				_udpClient.Connect(_remoteEndPoint);

				// Set before the probe below, because SendFinsCommandWithRetriesAsync throws at
				// once while _isConnected is false.
				_isConnected = true;
			}

			await Station.Logger.LogEventAsync(
				Logger.Level.Information,
				Logger.Outcome.Success,
				nameof(FinsAdapter),
				nameof(ConnectUdpAsync),
				$"Successfully initialized OMRON FINS UDP client for {_config.IP}:{_config.Port}");

			// UDP has no connection handshake. When the previous socket was dropped
			// after repeated transport failures, probe the PLC once before reporting
			// success, so a peer that still does not answer is not treated as connected.
			if (System.Threading.Volatile.Read(ref _consecutiveFailedCommands)
			    >= UdpFailedCommandsBeforeDisconnected)
			{
				try
				{
					using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
					probeCts.CancelAfter(ComputeSafetyTimeoutMs(_config.Retries, _config.Timeout));
					// A one-word DM read at address 0 serves only as a liveness probe. Any reply
					// resets _consecutiveFailedCommands to 0, which makes IsConnected true again.
					await SendFinsCommandWithRetriesAsync(BuildFinsReadCommand(FinsMemoryType.DM, 0, 1), probeCts.Token).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					await Station.Logger.LogEventAsync(
						Logger.Level.Warning,
						Logger.Outcome.Fail,
						GetLogName(),
						nameof(ConnectUdpAsync),
						$"FINS/UDP PLC at {_config.IP}:{_config.Port} still not answering: {ex.Message}");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Disconnects from the OMRON FINS device
		/// </summary>
		public async Task DisconnectAsync()
		{
			lock (_connectionLock)
			{
				try
				{
					if (_networkStream != null)
					{
						_networkStream.Close();
						_networkStream.Dispose();
						_networkStream = null;
					}

					if (_tcpClient != null)
					{
						_tcpClient.Close();
						_tcpClient.Dispose();
						_tcpClient = null;
					}

					if (_udpClient != null)
					{
						_udpClient.Close();
						_udpClient.Dispose();
						_udpClient = null;
					}

					_remoteEndPoint = null;
					_isConnected = false;
					_hasAssignedNodes = false;

					// Not awaited, because the call sits inside a lock statement, where await is
					// not allowed.
					Station.Logger.LogEventAsync(
						Logger.Level.Information,
						Logger.Outcome.Success,
						GetLogName(),
						nameof(DisconnectAsync),
						$"OMRON FINS adapter disconnected ({_config.Protocol})");
				}
				catch (Exception ex)
				{
					Station.Logger.LogEventAsync(
						Logger.Level.Warning,
						Logger.Outcome.Fail,
						GetLogName(),
						nameof(DisconnectAsync),
						$"Error disconnecting from OMRON FINS device: {ex.Message}");
				}
			}

			// Keeps the method async to satisfy the interface, although all the work above is
			// synchronous.
			await Task.CompletedTask;
		}

		/// <summary>
		/// Reads data from FINS device
		/// </summary>
		public async Task<byte[]> ReadAsync(string address, int length, string addressType)
		{
			// Read without the lock. A concurrent drop is caught again in
			// SendFinsCommandWithRetriesAsync, which rechecks _isConnected on every attempt.
			if (!_isConnected)
			{
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ReadAsync),
					"Cannot read - FINS adapter is not connected");
				throw new IOException("FINS adapter is not connected");
			}

			// Check stream availability based on protocol
			if (_config.Protocol == FinsProtocol.TCP)
			{
				if (_tcpClient == null || _networkStream == null)
				{
					_ = Station.Logger.LogEventAsync(
						Logger.Level.Error,
						Logger.Outcome.Fail,
						GetLogName(),
						nameof(ReadAsync),
						"Cannot read - TCP stream is not available");
					throw new IOException("TCP stream is not available");
				}
			}
			else if (_config.Protocol == FinsProtocol.UDP && _udpClient == null)
			{
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ReadAsync),
					"Cannot read - UDP client is not available");
				throw new IOException("UDP client is not available");
			}

			// Parse FINS address (supports both numeric like "100" and bit notation like "100.5")
			// Bit notation: [address].[bit] where bit is 0-15 (e.g., 100.0, CIO200.05)
			byte bitOffset = 0;
			int dataAddress;
			bool isBitAccess = false;

			if (address.Contains("."))
			{
				// Bit-level access: parse "100.5" format
				var parts = address.Split('.');
				// For "100.5", parts[0] is "100" and parts[1] is "5". A third dotted part is
				// ignored. byte.TryParse rejects bit values above 255, and the check below narrows
				// that to 0-15.
				if (!int.TryParse(parts[0], out dataAddress) || !byte.TryParse(parts[1], out bitOffset))
				{
					throw new ArgumentException($"Invalid FINS bit address format: {address}");
				}
				if (bitOffset > 15)
				{
					throw new ArgumentException($"Bit offset must be 0-15, got {bitOffset}");
				}
				isBitAccess = true;
			}
			else
			{
				// Word-level access: parse "100" format
				if (!int.TryParse(address, out dataAddress))
				{
					throw new ArgumentException($"Invalid FINS address format: {address}");
				}
			}

			// Parse memory type from addressType
			var memoryType = ParseMemoryType(addressType);
			bool useDmBitWorkaround = false;

			// Calculate number of words to read
			int wordsToRead;
			int expectedResponseLength;

			if (isBitAccess)
			{
				// Bit access in the DM area: read the whole word and extract the
				// requested bit locally.
				// CIO/WR/AR/HR areas use native FINS bit access.
				if (memoryType == FinsMemoryType.DM)
				{
					useDmBitWorkaround = true;
					wordsToRead = 1;  // Read the whole word for DM bit access
					// One word comes back as 2 bytes, high byte first. The requested bit is taken
					// out below.
					expectedResponseLength = 2;  // FINS returns 2 bytes per word requested
				}
				else
				{
					// CIO/WR/AR/HR: Native bit access
					wordsToRead = 1;
					// A native bit read returns one byte per bit.
					expectedResponseLength = 1;
					// bitOffset will be passed to BuildFinsReadCommand
				}
			}
			else
			{
				// Word read: length is in bytes, 2 bytes per FINS word. An odd byte
				// count is rounded up to whole words; only the requested bytes are returned.
				wordsToRead = (length + 1) / 2;
				expectedResponseLength = length;
			}

			// Build FINS read command (bitOffset only used for bit access in CIO/WR/AR/HR)
			var command = BuildFinsReadCommand(memoryType, dataAddress, wordsToRead, isBitAccess && !useDmBitWorkaround ? bitOffset : (byte)0);

			// Whole-operation timeout: retries × Timeout plus the linear backoff between
			// attempts (100ms × n for each retry n).
			var safetyTimeout = ComputeSafetyTimeoutMs(_config.Retries, _config.Timeout);

			try
			{
				using var safetyCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(safetyTimeout));
				var response = await SendFinsCommandWithRetriesAsync(command, safetyCts.Token).ConfigureAwait(false);
				var data = ExtractDataFromResponse(response, expectedResponseLength);

				// Apply DM bit extraction workaround:
				// Extract the requested bit from the word response.
				if (useDmBitWorkaround && data.Length >= 2)
				{
					// FINS words are big-endian. For bytes 0x12, 0x34, bit 4 of 0x1234 is 1.
					ushort word = (ushort)((data[0] << 8) | data[1]);
					bool bitValue = ((word >> bitOffset) & 1) == 1;
					return new byte[] { bitValue ? (byte)1 : (byte)0 };
				}

				return data;
			}
			catch (OperationCanceledException)
			{
				// Surface a timeout rather than a cancellation, so the caller treats
				// it as a read error.
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ReadAsync),
					$"FINS read operation timed out after {safetyTimeout}ms for address {address}");
				// A TimeoutException raised inside the retry loop is not an
				// OperationCanceledException. It reaches the general handler below and is rethrown
				// as it is.
				throw new TimeoutException($"FINS read operation timed out after {safetyTimeout}ms");
			}
			catch (Exception ex)
			{
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ReadAsync),
					$"Error reading from address {address}: {ex.Message}");
				throw;
			}
		}

		/// <summary>
		/// Writes data to FINS device
		/// </summary>
		public async Task WriteAsync(string address, byte[] data, string addressType)
		{
			if (!_isConnected)
			{
				throw new IOException("FINS adapter is not connected");
			}

			// Check stream availability based on protocol
			if (_config.Protocol == FinsProtocol.TCP)
			{
				if (_tcpClient == null || _networkStream == null)
				{
					throw new IOException("TCP stream is not available");
				}
			}
			else if (_config.Protocol == FinsProtocol.UDP && _udpClient == null)
			{
				throw new IOException("UDP client is not available");
			}

			// Parse FINS address (supports both numeric like "100" and bit notation like "100.5")
			// Bit notation: [address].[bit] where bit is 0-15 (e.g., 100.0, CIO200.05)
			byte bitOffset = 0;
			int dataAddress;
			bool isBitAccess = false;

			if (address.Contains("."))
			{
				// Bit-level access: parse "100.5" format
				var parts = address.Split('.');
				if (!int.TryParse(parts[0], out dataAddress) || !byte.TryParse(parts[1], out bitOffset))
				{
					throw new ArgumentException($"Invalid FINS bit address format: {address}");
				}
				if (bitOffset > 15)
				{
					throw new ArgumentException($"Bit offset must be 0-15, got {bitOffset}");
				}
				isBitAccess = true;
			}
			else
			{
				// Word-level access: parse "100" format
				if (!int.TryParse(address, out dataAddress))
				{
					throw new ArgumentException($"Invalid FINS address format: {address}");
				}
			}

			// Parse memory type from addressType
			var memoryType = ParseMemoryType(addressType);

			// Single-byte writes and DM bit writes: read the current word, modify the
			// low byte or the target bit, and write the entire word back.
			bool useReadModifyWrite = (data.Length == 1) || (isBitAccess && memoryType == FinsMemoryType.DM);

			// Whole-operation timeout: retries × Timeout plus the linear backoff between
			// attempts (100ms × n for each retry n).
			var safetyTimeout = ComputeSafetyTimeoutMs(_config.Retries, _config.Timeout);

			try
			{
				using var safetyCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(safetyTimeout));

				if (useReadModifyWrite)
				{
					await _readModifyWriteLock.WaitAsync(safetyCts.Token).ConfigureAwait(false);
					try
					{
					// This read is a separate call. It takes and releases _commandLock itself;
					// _readModifyWriteLock keeps it together with the write-back below.
					byte[] readData = await ReadAsync(dataAddress.ToString(), 2, addressType).ConfigureAwait(false);
					ushort currentWord = (ushort)((readData[0] << 8) | readData[1]);

					if (isBitAccess)
					{
						// Modify the target bit
						bool bitValue = data.Length != 0 && data[0] != 0;
						if (bitValue)
						{
							currentWord |= (ushort)(1 << bitOffset);  // Set bit
						}
						else
						{
							currentWord &= (ushort)~(1 << bitOffset);  // Clear bit
						}
					}
					else
					{
						// Replace the low byte, keep the high byte
						currentWord = (ushort)((currentWord & 0xFF00) | data[0]);
					}

					// Write modified word back
					var modifiedWordBytes = new byte[] { (byte)(currentWord >> 8), (byte)(currentWord & 0xFF) };
					// Bit offset 0 because the whole word is written back.
					var rmwWriteCommand = BuildFinsWriteCommand(memoryType, dataAddress, modifiedWordBytes, 0);
					var rmwWriteResponse = await SendFinsCommandWithRetriesAsync(rmwWriteCommand, safetyCts.Token).ConfigureAwait(false);
					ValidateWriteResponse(rmwWriteResponse);
					return;
					}
					finally
					{
						_readModifyWriteLock.Release();
					}
				}
				else
				{
					// Standard write (native bit access for CIO/WR/AR/HR, word writes otherwise)
					// Word writes go out in whole words; an odd byte count is padded with a zero byte.
					var writeData = data;
					if (!isBitAccess && writeData.Length % 2 != 0)
					{
						writeData = new byte[data.Length + 1];
						Array.Copy(data, writeData, data.Length);
					}
					var writeCommand = BuildFinsWriteCommand(memoryType, dataAddress, writeData, isBitAccess ? bitOffset : (byte)0);
					var writeResponse = await SendFinsCommandWithRetriesAsync(writeCommand, safetyCts.Token).ConfigureAwait(false);
					ValidateWriteResponse(writeResponse);
					return;
				}
			}
			catch (OperationCanceledException)
			{
				// Surface a timeout rather than a cancellation, so the caller treats
				// it as a write error.
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(WriteAsync),
					$"FINS write operation timed out after {safetyTimeout}ms for address {address}");
				throw new TimeoutException($"FINS write operation timed out after {safetyTimeout}ms");
			}
			catch (Exception ex)
			{
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(WriteAsync),
					$"Error writing to address {address}: {ex.Message}");
				throw;
			}
		}

		/// <summary>
		/// Performs FINS handshake to assign client node number
		/// </summary>
		private async Task<bool> PerformFinsHandshake()
		{
			try
			{
				if (_networkStream == null)
					return false;

				// FINS handshake request (20 bytes - standard FINS/TCP)
				// Header: 'F', 'I', 'N', 'S'
				// Length: 12 bytes (big-endian) - there are 12 bytes after this length field
				// Command Type: 0, 0, 0, 0 (node assignment request)
				// Client Node: 0 (requests assignment from PLC)
				byte[] handshakeRequest = new byte[]
				{
					0x46, 0x49, 0x4E, 0x53, // "FINS" header
					0x00, 0x00, 0x00, 0x0C, // Length: 12 bytes (big-endian)
					0x00, 0x00, 0x00, 0x00, // Command: 0 (node assignment request)
					0x00, 0x00, 0x00, 0x00, // Error code
					0x00, 0x00, 0x00, 0x00  // Client Node: 0 (PLC will assign)
				};

				// Bounded timeout on each await below, so a PLC that accepts the TCP
				// connection but never answers the handshake cannot block forever.
				using var handshakeCts = new CancellationTokenSource(TimeSpan.FromSeconds(_config.Timeout));
				var handshakeToken = handshakeCts.Token;

				// Every await in the handshake shares one token. The whole exchange therefore gets
				// a single Timeout, not one per read.
				await _networkStream.WriteAsync(handshakeRequest.AsMemory(0, handshakeRequest.Length), handshakeToken).ConfigureAwait(false);
				await _networkStream.FlushAsync(handshakeToken).ConfigureAwait(false);

				await Station.Logger.LogEventAsync(
					Logger.Level.Information,
					Logger.Outcome.Success,
					GetLogName(),
					nameof(PerformFinsHandshake),
					"Sent FINS handshake request");

				// Read the response header: "FINS" + 4-byte length
				byte[] header = new byte[8];
				int totalRead = 0;
				// TCP may split the 8-byte header, so reading loops until all of it has arrived.
				while (totalRead < 8)
				{
					int bytesRead = await _networkStream.ReadAsync(header.AsMemory(totalRead, 8 - totalRead), handshakeToken).ConfigureAwait(false);
					if (bytesRead == 0)
					{
						throw new Exception("Connection closed while reading handshake response header");
					}
					totalRead += bytesRead;
				}

				// Verify FINS magic bytes
				if (header[0] != 0x46 || header[1] != 0x49 || header[2] != 0x4E || header[3] != 0x53)
				{
					await Station.Logger.LogEventAsync(
						Logger.Level.Error,
						Logger.Outcome.Fail,
						GetLogName(),
						nameof(PerformFinsHandshake),
						"Invalid FINS handshake response header");
					return false;
				}

				// Get response length
				int payloadLength = (header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7];
				// At least 8 bytes are needed for the command and error code words. The upper cap
				// stops a garbled length from driving a large allocation.
				if (payloadLength < 8 || payloadLength > 256)
				{
					await Station.Logger.LogEventAsync(
						Logger.Level.Error,
						Logger.Outcome.Fail,
						GetLogName(),
						nameof(PerformFinsHandshake),
						$"Invalid handshake response length: {payloadLength}");
					return false;
				}

				// Read exact payload
				byte[] payload = new byte[payloadLength];
				totalRead = 0;
				while (totalRead < payloadLength)
				{
					int bytesRead = await _networkStream.ReadAsync(payload.AsMemory(totalRead, payloadLength - totalRead), handshakeToken).ConfigureAwait(false);
					if (bytesRead == 0)
					{
						throw new Exception($"Connection closed while reading handshake payload (got {totalRead}/{payloadLength} bytes)");
					}
					totalRead += bytesRead;
				}

				// payload[0..3] = command
				// payload[4..7] = error code (0 = success)
				// payload[8..11] = assigned client node
				// payload[12..15] = assigned server node (PLC's node; REMOTE_NODE config is a fallback only)
				uint handshakeError = (uint)(payload[4] << 24) | (uint)(payload[5] << 16) | (uint)(payload[6] << 8) | payload[7];
				if (handshakeError != 0)
				{
					await Station.Logger.LogEventAsync(
						Logger.Level.Error,
						Logger.Outcome.Fail,
						GetLogName(),
						nameof(PerformFinsHandshake),
						$"FINS handshake error code: 0x{handshakeError:X8}");
					return false;
				}

				// Extract assigned node numbers
				// Client node: payload[8..11]
				// Server (PLC) node: payload[12..15] — used as destination for commands
				byte assignedClientNode = payloadLength >= 12 ? payload[11] : _config.LocalNode;
				byte assignedServerNode = payloadLength >= 16 ? payload[15] : _config.RemoteNode;
				lock (_connectionLock)
				{
					_assignedClientNode = assignedClientNode;
					_assignedServerNode = assignedServerNode;
					_hasAssignedNodes = true;
				}

				await Station.Logger.LogEventAsync(
					Logger.Level.Information,
					Logger.Outcome.Success,
					GetLogName(),
					nameof(PerformFinsHandshake),
					$"FINS handshake successful. Assigned client node: {assignedClientNode}, server node: {assignedServerNode}");
				return true;
			}
			catch (OperationCanceledException)
			{
				await Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(PerformFinsHandshake),
					$"FINS handshake timed out after {_config.Timeout}s — PLC did not respond to node address exchange");
				return false;
			}
			catch (Exception ex)
			{
				await Station.Logger.LogEventAsync(
					Logger.Level.Error,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(PerformFinsHandshake),
					$"FINS handshake exception: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Parses memory type from string
		/// </summary>
		private FinsMemoryType ParseMemoryType(string addressType)
		{
			// Null or empty selects DM.
			if (string.IsNullOrEmpty(addressType))
			{
				return FinsMemoryType.DM; // Default to DM (Data Memory) for BOOL and numeric types
			}

			// Try to parse as enum
			if (Enum.TryParse<FinsMemoryType>(addressType.ToUpper(), out var result))
			{
				return result;
			}

			// Try to parse as integer
			if (int.TryParse(addressType, out var intResult))
			{
				// A numeric string is cast unchecked. A value with no matching case in
				// GetMemoryAreaCode falls to the DM area code there.
				return (FinsMemoryType)intResult;
			}

			return FinsMemoryType.DM;
		}

		/// <summary>
		/// Builds FINS read command
		/// </summary>
		private byte[] BuildFinsReadCommand(FinsMemoryType memoryType, int address, int length, byte bitOffset = 0)
		{
			// The UDP path still builds a 16-byte FINS/TCP-style header, so the SID stays at byte
			// 25 for both transports. SendUdpCommandAsync strips that header before sending.
			if (_config.Protocol == FinsProtocol.UDP)
			{
				// FINS/UDP frame (18 bytes)
				byte[] udpFrame = new byte[]
				{
					0x80, 0x00, 0x02, // ICF, RSV, GCT
					0x00,             // DNA
					this._config.RemoteNode,  // DA1 - PLC's remote node
					0x00, 0x00,       // DA2, SNA
					this._config.LocalNode,   // SA1 - PC's local node
					0x00, 0x00,       // SA2, SID
					0x01, 0x01,       // MR, SR - Memory Read command
					GetMemoryAreaCode(memoryType), // Area code
					(byte)(address >> 8), (byte)(address & 0xFF),     // Address
					bitOffset,        // Bit offset
					(byte)(length >> 8), (byte)(length & 0xFF)        // Length
				};

				// Wrap with FINS/TCP-style header (16 bytes) for UDP transport
				var tcpHeader = new byte[]
				{
					0x46, 0x49, 0x4E, 0x53, // "FINS" header
					0x00, 0x00, 0x00, 0x12, // Length: 18 bytes (UDP frame)
					0x00, 0x00, 0x00, 0x02, // Command: 2 (UDP request, distinct from TCP node-assignment)
					0x00, 0x00, 0x00, 0x00  // Error code: 0 (success)
				};

				var fullCommand = new byte[tcpHeader.Length + udpFrame.Length];
				Array.Copy(tcpHeader, 0, fullCommand, 0, tcpHeader.Length);
				Array.Copy(udpFrame, 0, fullCommand, tcpHeader.Length, udpFrame.Length);
				return fullCommand;
			}
			else
			{
				// FINS/TCP frame (34 bytes = 16 byte header + 18 byte FINS command)
				// Header length = 26 bytes (8 FINS header bytes + 18 FINS command bytes)
				byte[] fullCommand = new byte[]
				{
					0x46, 0x49, 0x4E, 0x53, // "FINS" header
					0x00, 0x00, 0x00, 0x1A, // Length: 26 bytes (8 + 18)
					0x00, 0x00, 0x00, 0x02, // Command: 2 (FINS data - normal command)
					0x00, 0x00, 0x00, 0x00, // Error code: 0 (success)
					0x80, 0x00, 0x02,       // ICF, RSV, GCT
					0x00,                   // DNA
					// Use assigned server node (PLC's) from handshake, otherwise fallback to config
					_hasAssignedNodes ? _assignedServerNode : _config.RemoteNode,      // DA1 - PLC node (byte 20)
					0x00, 0x00,             // DA2, SNA
					// Use assigned client node from handshake if available, otherwise fallback to config
					_hasAssignedNodes ? _assignedClientNode : _config.LocalNode,       // SA1 - PC node (byte 23)
					0x00,                   // SA2
					0x00,                   // SID (set per attempt)
					0x01, 0x01,             // FINS command: Memory area read
					GetMemoryAreaCode(memoryType), // Area code
					(byte)(address >> 8), (byte)(address & 0xFF), // Address
					bitOffset,        // Bit offset (only used for bit access in CIO/WR/AR/HR)
					(byte)(length >> 8), (byte)(length & 0xFF)// Length
				};

				return fullCommand;
			}
		}

		/// <summary>
		/// Builds FINS write command
		/// </summary>
		private byte[] BuildFinsWriteCommand(FinsMemoryType memoryType, int address, byte[] data, byte bitOffset = 0)
		{
			if (_config.Protocol == FinsProtocol.UDP)
			{
				// FINS/UDP frame (18 bytes + data)
				int frameLength = 18 + data.Length;
				byte[] udpFrame = new byte[frameLength];

				// ICF, RSV, GCT, DNA, DA1, DA2, SNA, SA1, SA2, SID
				udpFrame[0] = 0x80; udpFrame[1] = 0x00; udpFrame[2] = 0x02; udpFrame[3] = 0x00;
				udpFrame[4] = this._config.RemoteNode; udpFrame[5] = 0x00; udpFrame[6] = 0x00;
				udpFrame[7] = this._config.LocalNode; udpFrame[8] = 0x00; udpFrame[9] = 0x00;

				// MR, SR - Memory Write command
				udpFrame[10] = 0x01; udpFrame[11] = 0x02;

				// Memory area and address
				udpFrame[12] = GetMemoryAreaCode(memoryType);
				udpFrame[13] = (byte)(address >> 8); udpFrame[14] = (byte)(address & 0xFF);
				udpFrame[15] = bitOffset;

				// Length (number of words)
				int wordCount = data.Length / 2;
				udpFrame[16] = (byte)(wordCount >> 8); udpFrame[17] = (byte)(wordCount & 0xFF);

				// Data
				Array.Copy(data, 0, udpFrame, 18, data.Length);

				// Wrap with FINS/TCP-style header (16 bytes) for UDP transport
				int fullLength = 34 + data.Length;
				byte[] fullCommand = new byte[fullLength];
				fullCommand[0] = 0x46; fullCommand[1] = 0x49; fullCommand[2] = 0x4E; fullCommand[3] = 0x53; // "FINS"
				int payloadLength = 18 + data.Length; // UDP frame length
				fullCommand[4] = (byte)(payloadLength >> 24); fullCommand[5] = (byte)(payloadLength >> 16);
				fullCommand[6] = (byte)(payloadLength >> 8); fullCommand[7] = (byte)(payloadLength & 0xFF);
				fullCommand[11] = 0x02; // Command: 2 (UDP request)
				Array.Copy(udpFrame, 0, fullCommand, 16, frameLength);

				return fullCommand;
			}
			else
			{
				// FINS/TCP frame (16 byte header + 18 byte FINS command + data)
				int frameLength = 34 + data.Length; // 16 (TCP header) + 18 (FINS command start)
				byte[] fullCommand = new byte[frameLength];

				// TCP Header
				fullCommand[0] = 0x46; fullCommand[1] = 0x49; fullCommand[2] = 0x4E; fullCommand[3] = 0x53; // "FINS"
				// Length: remaining command length (FINS header + command data)
				int cmdLength = 26 + data.Length; // 8 (FINS header) + 18 (FINS command) + data
				fullCommand[4] = (byte)(cmdLength >> 24); fullCommand[5] = (byte)(cmdLength >> 16);
				fullCommand[6] = (byte)(cmdLength >> 8); fullCommand[7] = (byte)(cmdLength & 0xFF);
				fullCommand[8] = 0x00; fullCommand[9] = 0x00; fullCommand[10] = 0x00; fullCommand[11] = 0x02; // Command: 2 (FINS data)
				fullCommand[12] = 0x00; fullCommand[13] = 0x00; fullCommand[14] = 0x00; fullCommand[15] = 0x00; // Error code

				// FINS Command (18 bytes)
				fullCommand[16] = 0x80; fullCommand[17] = 0x00; fullCommand[18] = 0x02; fullCommand[19] = 0x00;
				// Use assigned server node (PLC's) from handshake, otherwise fallback to config
				fullCommand[20] = _hasAssignedNodes ? _assignedServerNode : _config.RemoteNode; // DA1 - PLC node
				fullCommand[21] = 0x00; fullCommand[22] = 0x00;
				// Use assigned client node from handshake, otherwise fallback to config
				fullCommand[23] = _hasAssignedNodes ? _assignedClientNode : _config.LocalNode; // SA1 - PC node
				// Byte 25 is the SID. It is left 0 here and filled in on each attempt.
				fullCommand[24] = 0x00; fullCommand[25] = 0x00;
				fullCommand[26] = 0x01; fullCommand[27] = 0x02; // FINS command: Memory Write

				// Memory area and address
				fullCommand[28] = GetMemoryAreaCode(memoryType);
				fullCommand[29] = (byte)(address >> 8); fullCommand[30] = (byte)(address & 0xFF);
				fullCommand[31] = bitOffset;

				// Length (number of words)
				int wordCount = data.Length / 2;
				fullCommand[32] = (byte)(wordCount >> 8); fullCommand[33] = (byte)(wordCount & 0xFF);

				// Data
				Array.Copy(data, 0, fullCommand, 34, data.Length);

				return fullCommand;
			}
		}

		/// <summary>
		/// Gets memory area code for FINS
		/// </summary>
		private byte GetMemoryAreaCode(FinsMemoryType memoryType)
		{
			// Memory area codes for Omron FINS
			switch (memoryType)
			{
				case FinsMemoryType.CIO:
					return 0xB0;
				case FinsMemoryType.WR:
					return 0xB1;
				case FinsMemoryType.HR:
					return 0xB2;
				case FinsMemoryType.AR:
					return 0xB3;
				case FinsMemoryType.DM:
					return 0x82;
				case FinsMemoryType.CNT:
					return 0x89;
				case FinsMemoryType.TIM:
					// TIM shares the area code used for CNT.
					return 0x89; // Timer counter
				case FinsMemoryType.EM:
					return 0xA0;
				default:
					return 0x82; // Default to DM
			}
		}

		/// <summary>
		/// Sends FINS command with retries
		/// </summary>
		private async Task<byte[]> SendFinsCommandWithRetriesAsync(byte[] command, CancellationToken cancellationToken)
		{
			// Serialize command execution to prevent SID collisions on the wire
			await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				int retryCount = 0;
				Exception lastException = null;

				// Retries counts extra attempts, so Retries = 2 means up to 3 sends.
				while (retryCount <= _config.Retries)
				{
					// Check cancellation at the start of each iteration
					cancellationToken.ThrowIfCancellationRequested();

					// Check connection state at start of each retry
					if (!_isConnected)
					{
						throw new IOException("FINS adapter was disconnected during operation");
					}

					try
					{
						// Use per-attempt timeout token to ensure each retry gets fresh timeout
						// This prevents timeout cascade where retries immediately fail
						using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
						attemptCts.CancelAfter(TimeSpan.FromSeconds(_config.Timeout));

						// Increment SID before sending to prevent collisions on the wire.
						// SID wraps modulo 256, skipping 0x00.
						unchecked // SID is a 0-255 wire byte; wrap modulo 256 intentionally
						{
							// 255 + 1 wraps to 0, and the check below bumps it to 1. The cycle is
							// therefore 1-255.
							_lastSid = (byte)(_lastSid + 1);
						}
						if (_lastSid == 0)
						{
							_lastSid = 0x01; // Skip 0 to avoid collision
						}

						// Update SID in the command (byte 25 is the SID)
						command[25] = _lastSid;

						byte[] response;
						if (_config.Protocol == FinsProtocol.TCP)
						{
							response = await SendTcpCommandAsync(command, attemptCts.Token).ConfigureAwait(false);
						}
						else // UDP
						{
							response = await SendUdpCommandAsync(command, attemptCts.Token).ConfigureAwait(false);
						}

						// A reply was received, so the device answered: clear the transport-failure streak.
						System.Threading.Volatile.Write(ref _consecutiveFailedCommands, 0);
						return response;
					}
					catch (Exception ex)
					{
						lastException = ex;
						retryCount++;

						// The TCP send path may have dropped the connection while handling this
						// attempt's failure. No further attempts are made on a closed stream.
						if (!_isConnected)
						{
							// Adapter was disconnected during operation - abort retries
							throw new IOException("FINS adapter was disconnected during retry", ex);
						}

						if (retryCount <= _config.Retries)
						{
							_ = Station.Logger.LogEventAsync(
								Logger.Level.Warning,
								Logger.Outcome.Fail,
								GetLogName(),
								"SendFinsCommandWithRetries",
								$"Retry {retryCount}/{_config.Retries} after error: {ex.Message}");

							// Uses the caller's token rather than the attempt token, so the
							// back-off lasts its full 100 × n ms.
							await Task.Delay(100 * retryCount, cancellationToken).ConfigureAwait(false);
						}
					}
				}

				// Counted once per failed command, not once per attempt. Two failed commands mark
				// a UDP adapter disconnected.
				Interlocked.Increment(ref _consecutiveFailedCommands);

				// No attempt got a reply: on FINS/TCP drop the connection so the route
				// reconnects on a fresh socket instead of retrying on a half-open one.
				// UDP failures are tracked by the consecutive-failure counter instead.
				if (_config.Protocol == FinsProtocol.TCP)
				{
					DropTcpConnection("FINS/TCP peer never answered any attempt (half-open); closing the connection so the route reconnects");
				}

				// The message reports the Retries setting, not the number of attempts, which is
				// one more.
				var message = $"FINS command failed after {_config.Retries} retries: {lastException?.Message}";

				// A per-attempt timeout while the caller is still live surfaces as
				// OperationCanceledException; convert it into a timeout carrying the
				// real reason. A genuine caller cancellation is not converted.
				if (lastException is OperationCanceledException && !cancellationToken.IsCancellationRequested)
				{
					throw new TimeoutException(
						$"FINS device did not reply within {_config.Timeout}s ({message})",
						lastException);
				}

				throw new IOException(message, lastException);
			}
			finally
			{
				_commandLock.Release();
			}
		}

		/// <summary>
		/// Sends FINS command over TCP. A FINS/TCP stream can deliver late replies to
		/// earlier, timed-out requests, so this loop drains frames until one
		/// correlates with the request (SID and command code).
		/// </summary>
		private async Task<byte[]> SendTcpCommandAsync(byte[] command, CancellationToken cancellationToken)
		{
			// Capture local reference to avoid race with concurrent disconnect
			var stream = _networkStream;
			if (stream == null)
			{
				throw new IOException("Network stream is not available");
			}

			// Tracks whether the stream sits on a frame boundary. It is false from the first byte
			// of a header until that frame is fully read.
			bool streamAligned = false;
			try
			{
				await stream.WriteAsync(command.AsMemory(0, command.Length), cancellationToken).ConfigureAwait(false);
				await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

				while (true)
				{
					// Also set on the first pass. A failure while writing the request therefore
					// does not drop the connection, since no reply bytes have been consumed yet.
					streamAligned = true; // a complete frame was consumed; the next header starts aligned
					// Read 16-byte FINS/TCP header exactly; TCP may deliver it in pieces.
					byte[] tcpHeader = new byte[16];
					int bytesRead = 0;
					while (bytesRead < 16)
					{
						int read = await stream.ReadAsync(tcpHeader.AsMemory(bytesRead, 16 - bytesRead), cancellationToken).ConfigureAwait(false);
						if (read == 0)
						{
							throw new IOException("Connection closed while reading FINS TCP header");
						}
						// bytes were consumed: the stream is mid-frame until the frame completes
						bytesRead += read;
						streamAligned = false;
					}

					// A header not opening with "FINS" means the stream is no longer
					// on a frame boundary.
					if (tcpHeader[0] != 0x46 || tcpHeader[1] != 0x49 ||
						tcpHeader[2] != 0x4E || tcpHeader[3] != 0x53)
					{
						throw new IOException("FINS TCP stream misaligned: frame does not start with 'FINS'");
					}

					// Get length of FINS response (total FINS payload length, includes command,error, and FINS data)
					int totalResponseLength = (tcpHeader[4] << 24) | (tcpHeader[5] << 16) | (tcpHeader[6] << 8) | tcpHeader[7];

					// Calculate remaining bytes to read (the 8 bytes of command + error code are already in the header)
					int remainingBytes = totalResponseLength - 8;

					// Sanity-cap the declared length before it drives a buffer allocation.
					if (remainingBytes < 0 || totalResponseLength > MaxFinsTcpFrameLength)
					{
						throw new IOException($"Invalid FINS TCP response length: {totalResponseLength}");
					}

					// Build full response: TCP header + remaining bytes
					byte[] fullResponse = new byte[16 + remainingBytes];
					Array.Copy(tcpHeader, 0, fullResponse, 0, 16);

					// Read remaining bytes if any
					if (remainingBytes > 0)
					{
						int totalRead = 0;
						while (totalRead < remainingBytes)
						{
							int bytesReadNow = await stream.ReadAsync(fullResponse.AsMemory(16 + totalRead, remainingBytes - totalRead), cancellationToken).ConfigureAwait(false);
							if (bytesReadNow == 0)
							{
								throw new IOException("Connection closed while reading FINS payload");
							}
							totalRead += bytesReadNow;
						}
					}
					// A complete frame was read, so a timeout while waiting for the next frame
					// leaves the connection open.
					streamAligned = true;

					// Frames that do not match are consumed and dropped. The stream stays aligned
					// for the next read.
					if (IsReplyTo(command, fullResponse))
					{
						return fullResponse;
					}

					// Stale/unsolicited frame — log and keep draining within the
					// bounded attempt; each wait is bounded by the attempt token.
					LogDiscardedReply(command, fullResponse);
				}
			}
			catch (Exception) when (!streamAligned)
			{
				// The stream is left mid-frame; closing the connection is the only
				// recovery. Rethrow so the retry loop still counts the attempt.
				DropTcpConnection();
				throw;
			}
		}

		/// <summary>
		/// True when <paramref name="response"/> answers <paramref name="command"/>:
		/// the frame carries FINS data (command 2), the ICF marks a response, the
		/// node addresses are the request's swapped (checked only when non-zero),
		/// and the SID and command code match.
		/// </summary>
		internal static bool IsReplyTo(byte[] command, byte[] response)
		{
			// 28 bytes covers the 16-byte header, the 10-byte FINS header and the 2-byte command
			// code.
			if (response.Length < 28 || command.Length < 28)
			{
				return false;
			}

			// FINS/TCP command field must be 2 (FINS frame)
			if (response[8] != 0 || response[9] != 0 || response[10] != 0 || response[11] != 2)
			{
				return false;
			}

			// ICF bit 6 (0x40) marks a response.
			if ((response[16] & 0x40) == 0)
			{
				return false;
			}

			// Node addressing: the reply goes to the request's source node and comes
			// from the request's destination node.
			if (command[23] != 0 && response[20] != command[23])
			{
				return false;
			}
			if (command[20] != 0 && response[23] != command[20])
			{
				return false;
			}

			// SID and command code correlate request and response.
			return response[25] == command[25] && response[26] == command[26] && response[27] == command[27];
		}

		/// <summary>
		/// Node-mismatch description for a frame that correlates on SID and command
		/// code but not on the node addresses. Null when SID/command code do not
		/// match or when nothing is wrong.
		/// </summary>
		internal static string DescribeNodeMismatch(byte[] command, byte[] response)
		{
			if (response.Length < 28 || command.Length < 28)
			{
				return null;
			}
			if (response[25] != command[25] || response[26] != command[26] || response[27] != command[27])
			{
				// Returning null here sends the frame to the generic stale-reply log.
				return null; // not a node-mismatched reply; let the generic log run
			}

			bool mismatch = (command[20] != 0 && response[23] != command[20]) ||
				            (command[23] != 0 && response[20] != command[23]);
			if (!mismatch)
			{
				return null;
			}

			return $"reply came from node {response[23]} to node {response[20]}, but the command was " +
				   $"sent from node {command[23]} to node {command[20]}";
		}

		/// <summary>
		/// Rate limiter for the node-mismatch warning: one warning per interval,
		/// with the suppressed count carried on the next line.
		/// </summary>
		internal bool ShouldLogNodeMismatch(DateTime nowUtc, out int suppressed)
		{
			lock (_nodeMismatchLogLock)
			{
				// Calls within the interval only add to the count. The next allowed call reports
				// that count and resets it to 0.
				if (nowUtc - _lastNodeMismatchLog < NodeMismatchLogInterval)
				{
					_suppressedNodeMismatches++;
					suppressed = 0;
					return false;
				}
				suppressed = _suppressedNodeMismatches;
				_suppressedNodeMismatches = 0;
				_lastNodeMismatchLog = nowUtc;
				return true;
			}
		}

		private void LogDiscardedReply(byte[] command, byte[] response)
		{
			var mismatch = DescribeNodeMismatch(command, response);
			// Only node mismatches are rate-limited. Other discarded frames are logged each time.
			if (mismatch != null)
			{
				if (!ShouldLogNodeMismatch(DateTime.UtcNow, out var suppressed))
				{
					return;
				}
				var suppressedNote = suppressed > 0 ? $" ({suppressed} more since the last warning)" : "";
				_ = Station.Logger.LogEventAsync(
					Logger.Level.Warning,
					Logger.Outcome.Fail,
					GetLogName(),
					"DiscardStaleReply",
					$"Dropped a FINS reply with a node mismatch: {mismatch}{suppressedNote}. Check REMOTE_NODE/LOCAL_NODE, or a gateway/firmware that swaps the client and server node in the handshake");
				return;
			}

			var detail = response.Length >= 28
				? $"SID 0x{response[25]:X2}, command 0x{response[26]:X2}{response[27]:X2}"
				: $"{response.Length} bytes";
			_ = Station.Logger.LogEventAsync(
				Logger.Level.Warning,
				Logger.Outcome.Fail,
				GetLogName(),
				"DiscardStaleReply",
				$"Dropped a FINS reply that does not match the request (expected SID 0x{command[25]:X2}, command 0x{command[26]:X2}{command[27]:X2}; got {detail}), most likely a late reply to a timed-out attempt");
		}

		/// <summary>
		/// Closes the current TCP connection and clears the connected state so the
		/// owning route sees IsConnected == false and reconnects.
		///
		/// Closes the stream BEFORE the client, so an operation still holding a
		/// stream reference fails with an IOException rather than an
		/// ObjectDisposedException.
		/// </summary>
		private void DropTcpConnection(string reason = "FINS/TCP stream left mid-frame after a timeout or bad frame; closing the connection so the route reconnects")
		{
			lock (_connectionLock)
			{
				// Close, don't Dispose: a competing ReadAsync holding this reference
				// unwinds with an IOException instead of an ObjectDisposedException.
				try { _networkStream?.Close(); } catch { }
				try { _tcpClient?.Close(); } catch { }
				_networkStream = null;
				_tcpClient = null;
				// The retry loop reads this and stops. IsConnected turns false, so the route
				// reconnects.
				_isConnected = false;
				// The next connection must redo the handshake before the assigned nodes are used
				// again.
				_hasAssignedNodes = false;
			}
			_ = Station.Logger.LogEventAsync(
				Logger.Level.Warning,
				Logger.Outcome.Fail,
				GetLogName(),
				nameof(DropTcpConnection),
				reason);
		}

		/// <summary>
		/// Sends FINS command over UDP
		/// </summary>
		private async Task<byte[]> SendUdpCommandAsync(byte[] command, CancellationToken cancellationToken)
		{
			if (_udpClient == null || _remoteEndPoint == null)
			{
				throw new IOException("UDP client is not available");
			}

			// Extract only the FINS command portion (skip 16-byte FINS/TCP header)
			int finsCommandLength = command.Length - 16;
			byte[] udpCommand = new byte[finsCommandLength];
			Array.Copy(command, 16, udpCommand, 0, finsCommandLength);

			var bytesSent = await _udpClient.SendAsync(
				new ReadOnlyMemory<byte>(udpCommand, 0, finsCommandLength),
				cancellationToken).ConfigureAwait(false);

			if (bytesSent != finsCommandLength)
			{
				throw new Exception($"Failed to send complete UDP datagram. Sent {bytesSent} of {finsCommandLength} bytes");
			}

			// Receive until a datagram correlates with the request; bounded by the attempt token.
			while (true)
			{
				// The socket is connected to the PLC endpoint, so only its datagrams arrive. A
				// stale reply is still possible and is filtered below.
				var result = await _udpClient.ReceiveAsync(cancellationToken).ConfigureAwait(false);

				// Wrap response in FINS/TCP header for consistent parsing
				var tcpHeaderBytes = WrapUdpResponse(result.Buffer);
				if (IsReplyTo(command, tcpHeaderBytes))
				{
					return tcpHeaderBytes;
				}

				// Datagram that does not correlate with the request (stale reply to an
				// earlier timed-out attempt, or other traffic to this port): keep
				// reading within the attempt's token and log it.
				LogDiscardedReply(command, tcpHeaderBytes);
			}
		}

		/// <summary>
		/// Wraps UDP response with FINS/TCP-style header for consistent parsing
		/// </summary>
		private static byte[] WrapUdpResponse(byte[] finsResponse)
		{
			// Create a complete FINS message with TCP header for parsing
			var tcpHeader = new byte[]
			{
				0x46, 0x49, 0x4E, 0x53, // "FINS" header
				0, 0, 0, 0,          // Length will be set
				0, 0, 0, 2,          // Command: 2 (UDP response, distinct from TCP node-assignment)
				0, 0, 0, 0           // Error code: 0 (success)
			};

			// Set length: FINS response length
			int fullLength = finsResponse.Length;
			// Here the length field is the FINS frame length only, not the +8 used in TCP frames.
			// Nothing downstream reads this field.
			tcpHeader[4] = (byte)(fullLength >> 24);
			tcpHeader[5] = (byte)(fullLength >> 16);
			tcpHeader[6] = (byte)(fullLength >> 8);
			tcpHeader[7] = (byte)(fullLength & 0xFF);

			var completeMessage = new byte[tcpHeader.Length + finsResponse.Length];
			Array.Copy(tcpHeader, 0, completeMessage, 0, tcpHeader.Length);
			Array.Copy(finsResponse, 0, completeMessage, tcpHeader.Length, finsResponse.Length);
			return completeMessage;
		}

		/// <summary>
		/// Extracts data from FINS response
		/// </summary>
		private byte[] ExtractDataFromResponse(byte[] response, int expectedLength)
		{
			// Minimum 30 bytes: 16-byte FINS/TCP header, 10-byte FINS header,
			// 2-byte command code and 2-byte end code.
			if (response.Length < 30)
			{
				Station.Logger.LogEventAsync(
					Logger.Level.Warning,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ExtractDataFromResponse),
					$"FINS response too short: {response.Length} bytes (expected at least 30)");
				throw new Exception($"FINS response too short: {response.Length} bytes (expected at least 30)");
			}

			// Check TCP error code (bytes 12-15)
			uint tcpError = (uint)(response[12] << 24 | response[13] << 16 | response[14] << 8 | response[15]);
			// For UDP this is always 0, because WrapUdpResponse writes a zero error code.
			if (tcpError != 0)
			{
				throw new Exception($"FINS TCP error code: 0x{tcpError:X8}");
			}

			// Check FINS response code (bytes 28-29)
			byte finsMainCode = response[28];
			byte finsSubCode = response[29];
			// Only the main code decides failure. A non-zero sub-code with main code 0 is
			// accepted.
			if (finsMainCode != 0)
			{
				throw new Exception($"FINS error - Main: 0x{finsMainCode:X2}, Sub: 0x{finsSubCode:X2}");
			}

			// Extract data starting after FINS header (byte 30 onwards)
			int dataOffset = 30;
			int availableData = response.Length - dataOffset;

			// A read reply with no data bytes is an error even when the end code reports success.
			if (availableData <= 0)
			{
				Station.Logger.LogEventAsync(
					Logger.Level.Warning,
					Logger.Outcome.Fail,
					GetLogName(),
					nameof(ExtractDataFromResponse),
					$"No data in FINS response (response length: {response.Length})");
				throw new Exception($"No data in FINS read response (response length: {response.Length})");
			}

			// Extra bytes beyond expectedLength are dropped, as with the odd-length word read
			// above.
			if (availableData < expectedLength)
			{
				throw new Exception($"FINS read response too short: {availableData} data bytes, expected {expectedLength}");
			}

			// Return only the expected amount of data
			int dataLength = expectedLength;
			byte[] data = new byte[dataLength];
			Array.Copy(response, dataOffset, data, 0, dataLength);

			return data;
		}

		/// <summary>
		/// Validates FINS write response
		/// </summary>
		private void ValidateWriteResponse(byte[] response)
		{
			// A write reply carries no data, so 30 bytes, up to the end code, is the full expected
			// size.
			if (response.Length < 30)
			{
				throw new Exception($"FINS write response too short: {response.Length} bytes");
			}

			// Check TCP error code (bytes 12-15)
			uint tcpError = (uint)(response[12] << 24 | response[13] << 16 | response[14] << 8 | response[15]);
			if (tcpError != 0)
			{
				throw new Exception($"FINS TCP write error: 0x{tcpError:X8}");
			}

			// Check FINS response code (bytes 28-29)
			byte finsMainCode = response[28];
			byte finsSubCode = response[29];
			if (finsMainCode != 0)
			{
				throw new Exception($"FINS write error - Main: 0x{finsMainCode:X2}, Sub: 0x{finsSubCode:X2}");
			}
		}
	}
}
