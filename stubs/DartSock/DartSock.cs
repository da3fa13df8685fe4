// Stand-in for the TCP client ActiveX control and its type library, which can't be had here (no COM
// off Windows): the interop types that AxDartSock.AxTcp uses, and a small working control on
// System.Net.Sockets in their place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace DartSock
{
	public enum StateConstants { Closed, Connecting, Connected }
	public enum ProxyTypeConstants { None, Http }
	/// <summary>
	/// The socket's error codes. Any code can come, not only the named ones.
	/// </summary>
	public enum ErrorConstants { NotConnected = 10057, TimedOut = 10060, ConnectionReset = 10054 }

	public interface ITcp
	{
		object Ref { get; set; }
		bool ReuseAddress { get; set; }
		bool NoDelay { get; set; }
		bool KeepAlive { get; set; }
		int Timeout { get; set; }
		int ReceiveBufferSize { get; set; }
		int SendBufferSize { get; set; }
		int Socket { get; set; }
		bool Blocked { get; }
		string RemoteAddress { get; }
		int RemotePort { get; }
		string LocalAddress { get; }
		int LocalPort { get; }
		int ReceiveBufferCount { get; }
		int SendBufferCount { get; }
		StateConstants State { get; }
		int hWnd { get; }
		ProxyTypeConstants ProxyType { get; set; }
		string ProxyHost { get; set; }
		string ProxyUsername { get; set; }
		string ProxyPassword { get; set; }
		int ProxyPort { get; set; }
		void Connect(string remoteName, int remotePort, string localName, int localPort);
		int Send(ref object data, int limitCount, bool urgent);
		int Receive(ref object data);
		int Fill(ref object data);
		int Search(ref object data, ref object token);
		void Close();
		void Abort();
		void Trace([Optional] ref object result, bool send, bool receive, string sendPrompt, string receivePrompt);
		void About();
		void AdvancedTrace([Optional] ref object result, bool send, bool receive, string sendPrompt, string receivePrompt, bool displayIP, bool displayTime);
	}

	public interface _ITcpEvents
	{
		void State();
		void Error(ErrorConstants number, string description);
		void Receive();
		void Send();
	}

	/// <summary>
	/// The control. Strings carry one byte a character; what comes back has the type of what went
	/// in (string or byte[]). Events are raised through its window on the thread that made it.
	/// </summary>
	[Guid("ca4fc24b-c65c-11d1-aa6f-000000000000"), ClassInterface(ClassInterfaceType.None)]
	public class Tcp : ITcp
	{
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		/// <summary>
		/// Guards everything below; waits on received data wait on it too.
		/// </summary>
		static readonly object Gate = new object();
		/// <summary>
		/// Which control holds each open socket, by handle.
		/// </summary>
		static readonly Dictionary<int, Tcp> Holders = new Dictionary<int, Tcp>();
		readonly Control window = new Control();
		readonly Dictionary<SocketOptionName, int> options = new Dictionary<SocketOptionName, int>();
		readonly List<byte> received = new List<byte>();
		readonly StringBuilder log = new StringBuilder();
		_ITcpEvents sink;
		Socket socket;
		bool ended = true, traceIP, traceTime;
		string remoteAddress = "", sendPrompt, receivePrompt;
		int remotePort, timeout, sendCount;
		StateConstants state;

		public Tcp()
		{
			hWnd = window.Handle.ToInt32();
		}

		/// <summary>
		/// Takes the host's _ITcpEvents sink, as the control's connection point does.
		/// </summary>
		public void Advise(_ITcpEvents sink)
		{
			this.sink = sink;
		}

		public object Ref { get; set; }
		public bool ReuseAddress { get { return Option(SocketOptionName.ReuseAddress) != 0; } set { Option(SocketOptionName.ReuseAddress, value ? 1 : 0); } }
		public bool NoDelay { get { return Option(SocketOptionName.NoDelay) != 0; } set { Option(SocketOptionName.NoDelay, value ? 1 : 0); } }
		public bool KeepAlive { get { return Option(SocketOptionName.KeepAlive) != 0; } set { Option(SocketOptionName.KeepAlive, value ? 1 : 0); } }
		public int ReceiveBufferSize { get { return Option(SocketOptionName.ReceiveBuffer); } set { Option(SocketOptionName.ReceiveBuffer, value); } }
		public int SendBufferSize { get { return Option(SocketOptionName.SendBuffer); } set { Option(SocketOptionName.SendBuffer, value); } }

		/// <summary>
		/// In milliseconds; 0 waits without limit.
		/// </summary>
		public int Timeout
		{
			get { return timeout; }
			set
			{
				timeout = value;
				if (socket != null)
					socket.SendTimeout = value;
			}
		}

		/// <summary>
		/// Setting it to a handle that another control holds moves that connection here.
		/// </summary>
		public int Socket
		{
			get { return socket == null ? 0 : socket.Handle.ToInt32(); }
			set
			{
				Tcp from;
				lock (Gate)
				{
					from = Holders[value];
					socket = from.socket;
					ended = from.ended;
					remoteAddress = from.remoteAddress;
					remotePort = from.remotePort;
					received.AddRange(from.received);
					from.received.Clear();
					from.socket = null;
					from.ended = true;
					Holders[value] = this;
				}
				from.SetState(StateConstants.Closed);
				SetState(StateConstants.Connected);
			}
		}

		public bool Blocked { get; private set; }
		public string RemoteAddress { get { return socket == null ? "" : remoteAddress; } }
		public int RemotePort { get { return socket == null ? 0 : remotePort; } }
		public string LocalAddress { get { return socket == null ? "" : ((IPEndPoint)socket.LocalEndPoint).Address.ToString(); } }
		public int LocalPort { get { return socket == null ? 0 : ((IPEndPoint)socket.LocalEndPoint).Port; } }
		public int ReceiveBufferCount { get { lock (Gate) return received.Count; } }
		public int SendBufferCount { get { return sendCount; } }
		public StateConstants State { get { return state; } }
		public int hWnd { get; private set; }
		public ProxyTypeConstants ProxyType { get; set; }
		public string ProxyHost { get; set; }
		public string ProxyUsername { get; set; }
		public string ProxyPassword { get; set; }
		public int ProxyPort { get; set; }

		/// <summary>
		/// Binds to localName/localPort when given, then connects, through an HTTP CONNECT proxy
		/// when ProxyType isn't None, and starts reading in the background.
		/// </summary>
		public void Connect(string remoteName, int remotePort, string localName, int localPort)
		{
			SetState(StateConstants.Connecting);
			bool proxy = ProxyType != ProxyTypeConstants.None;
			IPAddress address = Resolve(proxy ? ProxyHost : remoteName);
			Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			Blocked = true;
			try
			{
				foreach (KeyValuePair<SocketOptionName, int> option in options)
					s.SetSocketOption(Level(option.Key), option.Key, option.Value);
				s.SendTimeout = s.ReceiveTimeout = timeout;
				if (!string.IsNullOrEmpty(localName) || localPort != 0)
					s.Bind(new IPEndPoint(string.IsNullOrEmpty(localName) ? IPAddress.Any : Resolve(localName), localPort));
				IAsyncResult connecting = s.BeginConnect(address, proxy ? ProxyPort : remotePort, null, null);
				if (!connecting.AsyncWaitHandle.WaitOne(timeout == 0 ? -1 : timeout))
					throw new SocketException((int)ErrorConstants.TimedOut);
				s.EndConnect(connecting);
				if (proxy)
					Tunnel(s, remoteName + ":" + remotePort);
				s.ReceiveTimeout = 0;
			}
			catch (Exception)
			{
				s.Close();
				SetState(StateConstants.Closed);
				throw;
			}
			finally
			{
				Blocked = false;
			}
			lock (Gate)
			{
				IPEndPoint end = (IPEndPoint)s.RemoteEndPoint;
				this.remoteAddress = proxy ? remoteName : end.Address.ToString();
				this.remotePort = proxy ? remotePort : end.Port;
				socket = s;
				ended = false;
				received.Clear();
				Holders[s.Handle.ToInt32()] = this;
			}
			new Thread(() => Read(s)) { IsBackground = true }.Start();
			SetState(StateConstants.Connected);
		}

		/// <summary>
		/// Sends up to limitCount bytes (0: all), returns the count sent and leaves the rest in data.
		/// </summary>
		public int Send(ref object data, int limitCount, bool urgent)
		{
			Socket s = socket ?? throw new SocketException((int)ErrorConstants.NotConnected);
			byte[] bytes = Bytes(data);
			int count = limitCount > 0 && limitCount < bytes.Length ? limitCount : bytes.Length;
			lock (Gate)
				Record(sendPrompt, bytes, count);
			sendCount = count;
			Blocked = true;
			try
			{
				count = s.Send(bytes, 0, count, urgent ? SocketFlags.OutOfBand : SocketFlags.None);
			}
			finally
			{
				Blocked = false;
				sendCount = 0;
			}
			data = Wrap(bytes.Skip(count).ToArray(), data);
			Raise(sink => sink.Send());
			return count;
		}

		/// <summary>
		/// Takes what is buffered, waiting for some; 0 once the peer has ended and all is taken.
		/// </summary>
		public int Receive(ref object data)
		{
			lock (Gate)
			{
				WaitFor(() => received.Count > 0 || ended);
				return Give(ref data, received.Count, data);
			}
		}

		/// <summary>
		/// Waits until data's length is buffered and fills it.
		/// </summary>
		public int Fill(ref object data)
		{
			int length = Bytes(data).Length;
			lock (Gate)
			{
				WaitFor(() => received.Count >= length);
				return Give(ref data, length, data);
			}
		}

		/// <summary>
		/// Waits until token is buffered and gives everything up to and including it.
		/// </summary>
		public int Search(ref object data, ref object token)
		{
			string wanted = Latin1.GetString(Bytes(token));
			int at = -1;
			lock (Gate)
			{
				WaitFor(() => (at = Latin1.GetString(received.ToArray()).IndexOf(wanted, StringComparison.Ordinal)) >= 0);
				return Give(ref data, at + wanted.Length, data ?? token);
			}
		}

		public void Close()
		{
			Socket s = Release();
			if (s == null)
				return;
			try
			{
				s.Shutdown(SocketShutdown.Send);
			}
			finally
			{
				s.Close();
			}
		}

		/// <summary>
		/// Resets the connection.
		/// </summary>
		public void Abort()
		{
			Socket s = Release();
			if (s == null)
				return;
			s.LingerState = new LingerOption(true, 0);
			s.Close();
		}

		public void Trace([Optional] ref object result, bool send, bool receive, string sendPrompt, string receivePrompt)
		{
			AdvancedTrace(ref result, send, receive, sendPrompt, receivePrompt, false, false);
		}

		public void About()
		{
			MessageBox.Show("A stand-in for the TCP client ActiveX control, on System.Net.Sockets.", "About");
		}

		/// <summary>
		/// Switches the recording of sent and received data; a given result receives what was
		/// recorded so far.
		/// </summary>
		public void AdvancedTrace([Optional] ref object result, bool send, bool receive, string sendPrompt, string receivePrompt, bool displayIP, bool displayTime)
		{
			lock (Gate)
			{
				this.sendPrompt = send ? sendPrompt ?? "" : null;
				this.receivePrompt = receive ? receivePrompt ?? "" : null;
				traceIP = displayIP;
				traceTime = displayTime;
				if (result is Missing)
					return;
				result = Wrap(Latin1.GetBytes(log.ToString()), result);
				log.Clear();
			}
		}

		/// <summary>
		/// Reads the socket into its holder's buffer until it ends.
		/// </summary>
		static void Read(Socket s)
		{
			int handle = s.Handle.ToInt32();
			byte[] chunk = new byte[8192];
			try
			{
				int count;
				while ((count = s.Receive(chunk)) > 0)
					lock (Gate)
					{
						Tcp holder = HolderOf(handle, s);
						if (holder == null)
							return;
						holder.received.AddRange(chunk.Take(count));
						holder.Record(holder.receivePrompt, chunk, count);
						holder.Raise(sink => sink.Receive());
						Monitor.PulseAll(Gate);
					}
			}
			catch (Exception e)
			{
				Tcp holder;
				lock (Gate)
					holder = HolderOf(handle, s);
				if (holder == null)
					return;
				SocketException error = e as SocketException;
				holder.Release();
				s.Close();
				holder.Raise(sink => sink.Error(error == null ? ErrorConstants.ConnectionReset : (ErrorConstants)error.ErrorCode, e.Message));
				return;
			}
			lock (Gate)
			{
				Tcp holder = HolderOf(handle, s);
				if (holder != null)
					holder.ended = true;
				Monitor.PulseAll(Gate);
			}
		}

		static Tcp HolderOf(int handle, Socket s)
		{
			Tcp holder;
			return Holders.TryGetValue(handle, out holder) && holder.socket == s ? holder : null;
		}

		static IPAddress Resolve(string name)
		{
			IPAddress[] all = Dns.GetHostAddresses(name);
			return Array.Find(all, a => a.AddressFamily == AddressFamily.InterNetwork) ?? all[0];
		}

		static SocketOptionLevel Level(SocketOptionName name)
		{
			return name == SocketOptionName.NoDelay ? SocketOptionLevel.Tcp : SocketOptionLevel.Socket;
		}

		static byte[] Bytes(object data)
		{
			return data as byte[] ?? Latin1.GetBytes(Convert.ToString(data) ?? "");
		}

		static object Wrap(byte[] bytes, object like)
		{
			return like is byte[] ? bytes : (object)Latin1.GetString(bytes);
		}

		/// <summary>
		/// Set before Connect, an option is kept for the socket it makes; while connected, it is the
		/// socket's.
		/// </summary>
		int Option(SocketOptionName name)
		{
			int value;
			if (socket != null)
				return (int)socket.GetSocketOption(Level(name), name);
			return options.TryGetValue(name, out value) ? value : 0;
		}

		void Option(SocketOptionName name, int value)
		{
			options[name] = value;
			if (socket != null)
				socket.SetSocketOption(Level(name), name, value);
		}

		void Tunnel(Socket s, string target)
		{
			string request = "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n";
			if (!string.IsNullOrEmpty(ProxyUsername))
				request += "Proxy-Authorization: Basic " + Convert.ToBase64String(Latin1.GetBytes(ProxyUsername + ":" + ProxyPassword)) + "\r\n";
			s.Send(Latin1.GetBytes(request + "\r\n"));
			string reply = "";
			byte[] one = new byte[1];
			while (!reply.EndsWith("\r\n\r\n"))
			{
				if (s.Receive(one) == 0)
					throw new SocketException((int)ErrorConstants.ConnectionReset);
				reply += (char)one[0];
			}
			if (reply.Split(' ')[1] != "200")
				throw new IOException("The proxy refused: " + reply.Split('\r')[0]);
		}

		/// <summary>
		/// Waits on Gate, which the caller holds, until ready; throws when the time runs out or the
		/// connection has ended first.
		/// </summary>
		void WaitFor(Func<bool> ready)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeout);
			Blocked = true;
			try
			{
				while (!ready())
				{
					if (ended)
						throw new SocketException((int)ErrorConstants.NotConnected);
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (timeout != 0 && left <= 0)
						throw new SocketException((int)ErrorConstants.TimedOut);
					Monitor.Wait(Gate, timeout == 0 ? -1 : left);
				}
			}
			finally
			{
				Blocked = false;
			}
		}

		int Give(ref object data, int count, object like)
		{
			byte[] bytes = received.GetRange(0, count).ToArray();
			received.RemoveRange(0, count);
			data = Wrap(bytes, like);
			return count;
		}

		void Record(string prompt, byte[] data, int count)
		{
			if (prompt == null)
				return;
			if (traceIP)
				log.Append(remoteAddress + " ");
			if (traceTime)
				log.Append(DateTime.Now.ToString("HH:mm:ss.fff "));
			log.Append(prompt + Latin1.GetString(data, 0, count));
		}

		/// <summary>
		/// Takes the socket from this control; the background read then stops unheard.
		/// </summary>
		Socket Release()
		{
			Socket s;
			lock (Gate)
			{
				s = socket;
				if (s != null)
					Holders.Remove(s.Handle.ToInt32());
				socket = null;
				ended = true;
				Monitor.PulseAll(Gate);
			}
			if (s != null)
				SetState(StateConstants.Closed);
			return s;
		}

		void SetState(StateConstants value)
		{
			state = value;
			Raise(sink => sink.State());
		}

		/// <summary>
		/// Raises an event through the window, on the thread that made the control.
		/// </summary>
		void Raise(Action<_ITcpEvents> fire)
		{
			if (sink != null)
				window.BeginInvoke(new MethodInvoker(() => fire(sink)));
		}
	}
}
