using System.Reflection;
using System.Windows.Forms;
using AxDartSock;
using DartSock;
namespace Example
{
	/// <summary>
	/// The host's part, which COM and AxHost do on Windows and Mono's AxHost doesn't: hands the
	/// AxTcp the stand-in control's instance, and the control the AxTcp's event sink.
	/// </summary>
	public static class Host
	{
		public static AxTcp Create()
		{
			AxTcp ax = new AxTcp();
			Tcp control = new Tcp();
			typeof(AxHost).GetField("instance", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ax, control);
			typeof(AxHost).GetMethod("AttachInterfaces", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ax, null);
			control.Advise(new AxTcpEventMulticaster(ax));
			return ax;
		}
	}
}
