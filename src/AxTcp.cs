/*
 * Wraps a COM TCP control in a Windows Forms AxHost so .NET code can set its socket and proxy
 * options, call its connect, send, receive and trace methods, and handle its events. AxHost
 * creates the control from the class id, then AttachInterfaces stores the control's ITcp interface
 * in ocx and CreateSink hooks an AxTcpEventMulticaster to the control's _ITcpEvents connection
 * point. Every property and public method forwards to ocx and throws InvalidActiveXStateException
 * while ocx is null, so none of them work before the control exists. Events flow the other way:
 * the control calls the multicaster, the multicaster calls the internal Raise methods, and those
 * fire the public .NET events with the AxTcp as sender.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DartSock;
namespace AxDartSock
{
	/// <summary>
	/// Sets StateEvent as the event the designer picks by default for this control.
	/// </summary>
	[DefaultEvent("StateEvent")]
	[AxHost.ClsidAttribute("{ca4fc24b-c65c-11d1-aa6f-000000000000}")]
	[DesignTimeVisible(true)]
	public class AxTcp : AxHost
	{
		#region Private Members
		/// <summary>
		/// Holds the control's ITcp interface once AttachInterfaces succeeds; it stays null if the
		/// cast fails, because that failure is swallowed, and then every member throws.
		/// </summary>
		private ITcp ocx;
		/// <summary>
		/// Kept in a field so the sink object stays referenced for as long as the connection point
		/// holds it.
		/// </summary>
		private AxTcpEventMulticaster eventMulticaster;
		/// <summary>
		/// Records the event connection made in CreateSink so that DetachSink can undo it.
		/// </summary>
		private AxHost.ConnectionPointCookie cookie;
		#endregion
		#region Constructors
		/// <summary>
		/// AxHost uses this class id string to create the underlying COM control.
		/// </summary>
		public AxTcp() : base("ca4fc24b-c65c-11d1-aa6f-000000000000")
		{
			// Routes the designer's About command to About(), which throws like every other member
			// if ocx is not yet set.
			SetAboutBoxDelegate(new AboutBoxDelegate(About));
		}
		#endregion
		#region Properties
		/// <summary>
		/// Each DispId matches the control's dispatch id, and Hidden keeps the designer from
		/// writing the value into generated code, so these options are set at run time.
		/// </summary>
		[DispId(1), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual System.Object Ref
		{
			get
			{
				// This null check guards every accessor and method below; it reports whether a
				// get, set or invoke was attempted through the ActiveXInvokeKind argument.
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Ref", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.Ref;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Ref", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.Ref = value;
			}
		}

		[DispId(2), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool ReuseAddress
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ReuseAddress", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ReuseAddress;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ReuseAddress", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ReuseAddress = value;
			}
		}

		[DispId(3), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool NoDelay
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("NoDelay", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.NoDelay;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("NoDelay", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.NoDelay = value;
			}
		}

		[DispId(4), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool KeepAlive
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("KeepAlive", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.KeepAlive;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("KeepAlive", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.KeepAlive = value;
			}
		}

		[DispId(5), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int Timeout
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Timeout", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.Timeout;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Timeout", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.Timeout = value;
			}
		}

		[DispId(6), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int ReceiveBufferSize
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ReceiveBufferSize", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ReceiveBufferSize;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ReceiveBufferSize", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ReceiveBufferSize = value;
			}
		}

		[DispId(7), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int SendBufferSize
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("SendBufferSize", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.SendBufferSize;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("SendBufferSize", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.SendBufferSize = value;
			}
		}

		[DispId(8), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int Socket
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Socket", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.Socket;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Socket", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.Socket = value;
			}
		}

		/// <summary>
		/// Read-only, like the rest of the properties down to hWnd: only a getter is exposed.
		/// </summary>
		[DispId(10), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool Blocked
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("Blocked", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.Blocked;
			}
		}

		[DispId(11), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual string RemoteAddress
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("RemoteAddress", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.RemoteAddress;
			}
		}

		[DispId(12), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int RemotePort
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("RemotePort", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.RemotePort;
			}
		}

		[DispId(13), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual string LocalAddress
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("LocalAddress", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.LocalAddress;
			}
		}

		[DispId(15), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int LocalPort
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("LocalPort", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.LocalPort;
			}
		}

		[DispId(16), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int ReceiveBufferCount
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ReceiveBufferCount", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ReceiveBufferCount;
			}
		}

		[DispId(17), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int SendBufferCount
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("SendBufferCount", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.SendBufferCount;
			}
		}

		/// <summary>
		/// Exposes the control's State value under the name CtlState.
		/// </summary>
		[DispId(18), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual StateConstants CtlState
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("CtlState", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.State;
			}
		}

		/// <summary>
		/// Browsable(false) hides this window handle from the property grid, and ComAliasName
		/// records the COM alias of its int type.
		/// </summary>
		[DispId(40), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		[ComAliasName("System.Int32")]
		public virtual int hWnd
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("hWnd", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.hWnd;
			}
		}

		[DispId(41), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual ProxyTypeConstants ProxyType
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyType", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ProxyType;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyType", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ProxyType = value;
			}
		}

		/// <summary>
		/// The dispatch ids of the proxy properties run 45 to 42, out of declaration order; they
		/// are tied to the COM interface and must not be renumbered.
		/// </summary>
		[DispId(45), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual string ProxyHost
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyHost", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ProxyHost;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyHost", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ProxyHost = value;
			}
		}

		[DispId(44), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual string ProxyUsername
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyUsername", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ProxyUsername;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyUsername", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ProxyUsername = value;
			}
		}

		[DispId(43), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual string ProxyPassword
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyPassword", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ProxyPassword;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyPassword", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ProxyPassword = value;
			}
		}

		[DispId(42), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int ProxyPort
		{
			get
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyPort", AxHost.ActiveXInvokeKind.PropertyGet); 
				return ocx.ProxyPort;
			}
			set
			{
				if (ocx == null) 
					throw new AxHost.InvalidActiveXStateException("ProxyPort", AxHost.ActiveXInvokeKind.PropertySet); 
				ocx.ProxyPort = value;
			}
		}

		#endregion
		#region Events
		/// <summary>
		/// These events are raised only through the RaiseOn methods below, which the multicaster
		/// calls when the control fires the matching COM event.
		/// </summary>
		public event System.EventHandler     StateEvent;
		/// <summary>
		/// Uses its own delegate so handlers receive the error number and description.
		/// </summary>
		public event _ITcpEvents_ErrorEventHandler Error;
		public event System.EventHandler     ReceiveEvent;
		public event System.EventHandler     SendEvent;
		#endregion
		#region Invokable Methods
		/// <summary>
		/// Fills in an empty local name and local port 0 and invokes ITcp.Connect by reflection;
		/// for example Connect("host", 80) becomes Connect("host", 80, "", 0). Any exception the
		/// control throws arrives wrapped in a TargetInvocationException.
		/// </summary>
		public virtual void Connect(System.String remoteName, int remotePort)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Connect", AxHost.ActiveXInvokeKind.MethodInvoke); 
			object[] args = new Object[]{ remoteName, remotePort, "", 0 };
			System.Reflection.MethodInfo methInfo = typeof(ITcp).GetMethod("Connect");
			methInfo.Invoke(ocx, args);
		}

		/// <summary>
		/// Calls the interface directly, so exceptions from the control surface unwrapped.
		/// </summary>
		public virtual void Connect(System.String remoteName, int remotePort, System.String localName, int localPort)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Connect", AxHost.ActiveXInvokeKind.MethodInvoke); 
			ocx.Connect(remoteName, remotePort, localName, localPort);
		}

		/// <summary>
		/// Invokes Send by reflection with a limit count of 0 and urgent false.
		/// </summary>
		public virtual int Send(ref System.Object data)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Send", AxHost.ActiveXInvokeKind.MethodInvoke); 
			object[] args = new Object[]{ data, 0, false };
			System.Reflection.MethodInfo methInfo = typeof(ITcp).GetMethod("Send");
			// Invoke returns the result boxed, so it is unboxed to int here.
			int result = (int)methInfo.Invoke(ocx, args);
			// Reflection writes a ref argument back into the args array, so copying args[0] hands
			// any value the control placed in data back to the caller.
			data = args[0];
			return result;
		}

		/// <summary>
		/// Passes data by reference, so the control may replace the caller's object.
		/// </summary>
		public virtual int Send(ref System.Object data, int limitCount, bool urgent)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Send", AxHost.ActiveXInvokeKind.MethodInvoke); 
			return ocx.Send(ref data, limitCount, urgent);
		}

		/// <summary>
		/// The control may replace data through the ref parameter; the int result comes straight
		/// from the control.
		/// </summary>
		public virtual int Receive(ref System.Object data)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Receive", AxHost.ActiveXInvokeKind.MethodInvoke); 
			return ocx.Receive(ref data);
		}

		public virtual int Fill(ref System.Object data)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Fill", AxHost.ActiveXInvokeKind.MethodInvoke); 
			return ocx.Fill(ref data);
		}

		/// <summary>
		/// Both data and token are passed by reference and either may be replaced by the control.
		/// </summary>
		public virtual int Search(ref System.Object data, ref System.Object token)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Search", AxHost.ActiveXInvokeKind.MethodInvoke); 
			return ocx.Search(ref data, ref token);
		}

		public virtual void Close()
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Close", AxHost.ActiveXInvokeKind.MethodInvoke); 
			ocx.Close();
		}

		public virtual void Abort()
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Abort", AxHost.ActiveXInvokeKind.MethodInvoke); 
			ocx.Abort();
		}

		/// <summary>
		/// Passes Missing.Value for the result argument so COM treats it as omitted, and turns off
		/// send and receive tracing with empty prompts.
		/// </summary>
		public virtual void Trace()
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Trace", AxHost.ActiveXInvokeKind.MethodInvoke); 
			object[] args = new Object[]{ System.Reflection.Missing.Value, false, false, "", "" };
			System.Reflection.MethodInfo methInfo = typeof(ITcp).GetMethod("Trace");
			methInfo.Invoke(ocx, args);
		}

		/// <summary>
		/// Calls the interface directly, so the control may write back into result.
		/// </summary>
		public virtual void Trace(ref System.Object result, bool send, bool receive, System.String sendPrompt, System.String receivePrompt)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("Trace", AxHost.ActiveXInvokeKind.MethodInvoke); 
			ocx.Trace(ref result, send, receive, sendPrompt, receivePrompt);
		}

		public virtual void About()
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("About", AxHost.ActiveXInvokeKind.MethodInvoke); 
			ocx.About();
		}

		/// <summary>
		/// Same defaults as the short Trace, plus displayIP and displayTime both false.
		/// </summary>
		public virtual void AdvancedTrace()
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("AdvancedTrace", AxHost.ActiveXInvokeKind.MethodInvoke); 
			object[] args = new Object[]{ System.Reflection.Missing.Value, false, false, "", "", false, false };
			System.Reflection.MethodInfo methInfo = typeof(ITcp).GetMethod("AdvancedTrace");
			methInfo.Invoke(ocx, args);
		}

		public virtual void AdvancedTrace(ref System.Object result, bool send, bool receive, System.String sendPrompt, System.String receivePrompt, bool displayIP, bool displayTime)
		{
			if (ocx == null) 
				throw new AxHost.InvalidActiveXStateException("AdvancedTrace", AxHost.ActiveXInvokeKind.MethodInvoke); 
			ocx.AdvancedTrace(ref result, send, receive, sendPrompt, receivePrompt, displayIP, displayTime);
		}

		#endregion
		#region AxHost Overrides
		/// <summary>
		/// AxHost calls this after the control is created; the cookie subscribes the multicaster to
		/// _ITcpEvents. Failures are swallowed, so the control can still be used but its events
		/// never fire.
		/// </summary>
		protected override void CreateSink()
		{
			try
			{
				eventMulticaster = new AxTcpEventMulticaster(this);
				cookie = new  AxHost.ConnectionPointCookie(ocx, eventMulticaster, typeof(_ITcpEvents));
			} 
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// If CreateSink failed, cookie is null and the resulting exception is swallowed too, so
		/// detaching never throws.
		/// </summary>
		protected override void DetachSink()
		{
			try
			{
				cookie.Disconnect();
			} 
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// GetOcx returns the control object and the cast queries it for ITcp; on failure ocx keeps
		/// its previous value.
		/// </summary>
		protected override void AttachInterfaces()
		{
			try
			{
				ocx = (DartSock.ITcp)GetOcx();
			} 
			catch (Exception)
			{
			}
		}
		#endregion
		#region Firing Events
		/// <summary>
		/// Each Raise method checks for null because an event with no subscribers holds no
		/// delegate.
		/// </summary>
		internal void RaiseOnStateEvent(object sender, System.EventArgs e)
		{
			if(StateEvent != null) 
				StateEvent(sender, e);
		}

		internal void RaiseOnError(object sender, _ITcpEvents_ErrorEvent e)
		{
			if(Error != null) 
				Error(sender, e);
		}

		internal void RaiseOnReceiveEvent(object sender, System.EventArgs e)
		{
			if(ReceiveEvent != null) 
				ReceiveEvent(sender, e);
		}

		internal void RaiseOnSendEvent(object sender, System.EventArgs e)
		{
			if(SendEvent != null) 
				SendEvent(sender, e);
		}

		#endregion
	}
	#region Delegates and Event-Argument Classes
	/// <summary>
	/// Signature of handlers for the Error event.
	/// </summary>
	public delegate void _ITcpEvents_ErrorEventHandler(object sender, _ITcpEvents_ErrorEvent e);

	/// <summary>
	/// Carries the arguments of the COM Error event as public fields; it does not derive from
	/// EventArgs.
	/// </summary>
	public class _ITcpEvents_ErrorEvent {
		public DartSock.ErrorConstants number;
		public string description;
		public _ITcpEvents_ErrorEvent(DartSock.ErrorConstants number, string description) 
		{
			this.number = number; 
			this.description = description; 
		}
	}

	#endregion
	#region Event Multicaster Class
	
	/// <summary>
	/// ClassInterfaceType.None keeps COM from generating a class interface, so the control sees the
	/// sink only through _ITcpEvents.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class AxTcpEventMulticaster : _ITcpEvents
	{
		/// <summary>
		/// The AxTcp whose events this sink raises; set once in the constructor.
		/// </summary>
		private AxTcp parent;
		public AxTcpEventMulticaster(AxTcp parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// Each COM callback builds fresh arguments and forwards them, passing the parent as
		/// sender.
		/// </summary>
		public virtual void State()
		{
			parent.RaiseOnStateEvent(parent, new System.EventArgs());
		}

		/// <summary>
		/// Packs the error number and description into an _ITcpEvents_ErrorEvent before forwarding.
		/// </summary>
		public virtual void Error(DartSock.ErrorConstants number, string description)
		{
			parent.RaiseOnError(parent, new _ITcpEvents_ErrorEvent(number, description));
		}

		/// <summary>
		/// Forwards the control's Receive event to ReceiveEvent.
		/// </summary>
		public virtual void Receive()
		{
			parent.RaiseOnReceiveEvent(parent, new System.EventArgs());
		}

		/// <summary>
		/// Forwards the control's Send event to SendEvent.
		/// </summary>
		public virtual void Send()
		{
			parent.RaiseOnSendEvent(parent, new System.EventArgs());
		}

	}
	#endregion
}
