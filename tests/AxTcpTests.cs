/*
 * Tests drive an AxTcp made by Host.Create against a loopback TcpListener. Most tests connect the
 * control, take the accepted socket as the peer, and check from the peer's side what was sent,
 * received or how the connection ended. Events come through the control's window, so a test that
 * waits for them pumps the message loop with Until. xUnit makes a new instance for each test, so
 * each test gets its own listener and AxTcp.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AxDartSock;
using DartSock;
using Example;
using Xunit;
namespace Tests
{
	/// <summary>
	/// Each job from AxTcp through the stand-in control to a peer that the test listens for.
	/// </summary>
	public class AxTcpTests
	{
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		/// <summary>
		/// Port 0 lets the system pick a free port; Port reads back the chosen one once the
		/// listener has started.
		/// </summary>
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly AxTcp ax = Host.Create();

		public AxTcpTests()
		{
			listener.Start();
		}

		int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

		Socket Connect()
		{
			ax.Connect("127.0.0.1", Port);
			// ax.Connect returns only once connected, so the connection is already waiting in the
			// listener's backlog.
			return listener.AcceptSocket();
		}

		static Socket Echo(Socket peer)
		{
			new Thread(() =>
			{
				byte[] chunk = new byte[256];
				// Echoes until the control ends the stream and Receive returns 0.
				for (int count; (count = peer.Receive(chunk)) > 0; )
					peer.Send(chunk, count, SocketFlags.None);
			}) { IsBackground = true }.Start();
			return peer;
		}

		static string Read(Socket peer, int count)
		{
			byte[] bytes = new byte[count];
			// Receive may return fewer bytes than asked for, so this loops until count bytes have
			// arrived.
			for (int at = 0; at < count; )
				at += peer.Receive(bytes, at, count - at, SocketFlags.None);
			return Latin1.GetString(bytes);
		}

		/// <summary>
		/// Pumps the message loop, through which the events come, until done or 5 s have passed.
		/// </summary>
		static void Until(Func<bool> done)
		{
			// 500 rounds of 10 ms give about 5 s; the assert after the loop fails the test if done
			// is still false.
			for (int i = 0; i < 500 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(done());
		}

		[Fact]
		public void EveryMemberThrowsBeforeTheHostAttachesTheControl()
		{
			AxTcp bare = new AxTcp();
			// bare never had a control instance attached, which only Host.Create does, by
			// reflection.
			Assert.Throws<AxHost.InvalidActiveXStateException>(() => bare.Timeout);
			Assert.Throws<AxHost.InvalidActiveXStateException>(() => bare.Timeout = 1);
			Assert.Throws<AxHost.InvalidActiveXStateException>(() => bare.Close());
		}

		[Fact]
		public void OptionsSetBeforeConnectAreInForceOnTheConnection()
		{
			ax.NoDelay = ax.KeepAlive = ax.ReuseAddress = true;
			ax.ReceiveBufferSize = ax.SendBufferSize = 5000;
			ax.Timeout = 3000;
			Connect();
			Assert.True(ax.NoDelay && ax.KeepAlive && ax.ReuseAddress);
			// Linux doubles a buffer size that it is given.
			Assert.InRange(ax.ReceiveBufferSize, 5000, 10000);
			Assert.InRange(ax.SendBufferSize, 5000, 10000);
			Assert.Equal(3000, ax.Timeout);
		}

		[Fact]
		public void ConnectInBothFormsAndFailsWhereNothingListens()
		{
			Connect();
			ax.Close();
			// Opening and then stopping a listener yields a port that was free and now has nobody
			// listening, used both as a local bind port and as a target that refuses.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int localPort = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			ax.Connect("localhost", Port, "127.0.0.1", localPort);
			Assert.Equal(localPort, ((IPEndPoint)listener.AcceptSocket().RemoteEndPoint).Port);
			// The test expects the two-argument Connect to wrap the SocketException in a
			// TargetInvocationException, while the four-argument form throws it directly.
			Assert.IsType<SocketException>(Assert.Throws<TargetInvocationException>(() => ax.Connect("127.0.0.1", localPort)).InnerException);
			Assert.Throws<SocketException>(() => ax.Connect("127.0.0.1", localPort, "", 0));
			Assert.Equal(StateConstants.Closed, ax.CtlState);
		}

		[Fact]
		public void ConnectionFactsAreThoseThePeerSees()
		{
			Socket peer = Connect();
			Assert.Equal(StateConstants.Connected, ax.CtlState);
			Assert.Equal("127.0.0.1:" + Port, ax.RemoteAddress + ":" + ax.RemotePort);
			Assert.Equal(peer.RemoteEndPoint.ToString(), ax.LocalAddress + ":" + ax.LocalPort);
			peer.Send(new byte[3]);
			Until(() => ax.ReceiveBufferCount == 3);
		}

		[Fact]
		public void SendHandsBackWhatWasNotSent()
		{
			Socket peer = Connect();
			object data = "hello";
			Assert.Equal(5, ax.Send(ref data));
			Assert.Equal("", data);
			data = new byte[] { 1, 2, 3 };
			// With a limit of 2 out of 3 bytes, bytes 1 and 2 are sent and { 3 } is left in data.
			Assert.Equal(2, ax.Send(ref data, 2, false));
			Assert.Equal(new byte[] { 3 }, data);
			// The peer sees the 5 bytes of "hello" followed by the 2 limited bytes, so 7 in all.
			Assert.Equal("hello\x01\x02", Read(peer, 7));
		}

		[Fact]
		public void ReceiveFillAndSearchTakeWhatTheyAskFor()
		{
			Echo(Connect());
			object data = "ab\ncd", token = "\n", filled = new byte[2], rest = null;
			ax.Send(ref data);
			// The echoed "ab\ncd" holds the token after 2 bytes, so Search takes 3 bytes and
			// leaves "cd" for the 2-byte Fill.
			Assert.Equal(3, ax.Search(ref data, ref token));
			Assert.Equal("ab\n", data);
			Assert.Equal(2, ax.Fill(ref filled));
			Assert.Equal(Latin1.GetBytes("cd"), filled);
			data = "é";
			ax.Send(ref data);
			// "é" is a single byte in Latin-1; rest is null, so Wrap hands back a string.
			Assert.Equal(1, ax.Receive(ref rest));
			Assert.Equal("é", rest);
		}

		[Fact]
		public void CloseEndsTheStreamAndAbortResetsIt()
		{
			Socket peer = Connect();
			ax.Close();
			// Close shuts down the sending side, so the peer reads 0. Abort closes with a zero
			// linger, so the peer sees a reset.
			Assert.Equal(0, peer.Receive(new byte[1]));
			peer = Connect();
			ax.Abort();
			Assert.Equal(SocketError.ConnectionReset, Assert.Throws<SocketException>(() => peer.Receive(new byte[1])).SocketErrorCode);
			Assert.Equal(StateConstants.Closed, ax.CtlState);
		}

		[Fact]
		public void TraceRecordsWithPromptsUntilStopped()
		{
			Echo(Connect());
			object result = null, data = "hi", reply = "hi";
			ax.AdvancedTrace(ref result, true, true, "> ", "< ", true, true);
			ax.Send(ref data);
			ax.Fill(ref reply);
			// The call with no arguments keeps "unseen" out of the log, as the later match shows.
			ax.AdvancedTrace();
			data = "unseen";
			ax.Send(ref data);
			// Passing result takes the log so far and clears it; recording then covers sends only.
			ax.Trace(ref result, true, false, "> ", "< ");
			Assert.Matches(@"^127\.0\.0\.1 \d\d:\d\d:\d\d\.\d{3} > hi127\.0\.0\.1 \d\d:\d\d:\d\d\.\d{3} < hi$", (string)result);
			data = "again";
			ax.Send(ref data);
			ax.Trace();
			data = "unseen";
			ax.Send(ref data);
			// Trace() stopped recording after "again", so only "> again" is left.
			ax.Trace(ref result, false, false, "", "");
			Assert.Equal("> again", result);
		}

		[Fact]
		public void ConnectThroughAnHttpProxy()
		{
			Socket tunnel = null;
			string request = "";
			Thread proxy = new Thread(() =>
			{
				tunnel = listener.AcceptSocket();
				while (!request.EndsWith("\r\n\r\n"))
					request += Read(tunnel, 1);
				tunnel.Send(Latin1.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
			});
			proxy.Start();
			ax.ProxyType = ProxyTypeConstants.Http;
			ax.ProxyHost = "127.0.0.1";
			ax.ProxyPort = Port;
			ax.ProxyUsername = "user";
			ax.ProxyPassword = "pass";
			ax.Connect("far.test", 7);
			// request is built on the proxy thread, so Join must come before it is read.
			proxy.Join();
			Assert.Equal("CONNECT far.test:7 HTTP/1.1\r\nHost: far.test:7\r\nProxy-Authorization: Basic " + Convert.ToBase64String(Latin1.GetBytes("user:pass")) + "\r\n\r\n", request);
			object data = "through";
			ax.Send(ref data);
			Assert.Equal("through", Read(tunnel, 7));
		}

		[Fact]
		public void SocketHandsTheConnectionToAnotherControl()
		{
			Socket peer = Echo(Connect());
			AxTcp second = Host.Create();
			// Taking the handle moves the connection to second and leaves ax closed with a Socket
			// of 0.
			second.Socket = ax.Socket;
			Assert.Equal(StateConstants.Closed, ax.CtlState);
			Assert.Equal(0, ax.Socket);
			object data = "moved", reply = new byte[5];
			second.Send(ref data);
			second.Fill(ref reply);
			Assert.Equal(Latin1.GetBytes("moved"), reply);
		}

		[Fact]
		public void EventsComeFromTheAxTcpOnItsThread()
		{
			string seen = "";
			int thread = Thread.CurrentThread.ManagedThreadId;
			EventHandler note = (sender, e) => seen += sender == ax && Thread.CurrentThread.ManagedThreadId == thread ? "+" : "wrong ";
			ax.StateEvent += note;
			ax.ReceiveEvent += note;
			ax.SendEvent += note;
			ax.Error += (sender, e) => seen += sender == ax && Thread.CurrentThread.ManagedThreadId == thread ? "error " + e.number : "wrong";
			Socket peer = Connect();
			// "++" stands for the Connecting and the Connected state events.
			Until(() => seen == "++");
			object data = "x";
			ax.Send(ref data);
			Until(() => seen == "+++");
			peer.Send(new byte[1]);
			Until(() => seen == "++++");
			// A zero-linger close resets the connection, so the control's read fails. Release then
			// raises a State event before the Error event.
			peer.LingerState = new LingerOption(true, 0);
			peer.Close();
			Until(() => seen == "+++++error " + ErrorConstants.ConnectionReset);
		}
	}
}
