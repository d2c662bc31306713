// Stand-in for SSTPLib's DSSTPSender: instead of SendMessageTimeout(WM_COPYDATA), which Mono lacks,
// hands the message to the target window's own WndProc on that window's thread.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SSTPLib
{
	public class DSSTPSender
	{
		private const int WM_COPYDATA = 0x004A;

		[StructLayout(LayoutKind.Sequential)]
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		private static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>WM_COPYDATAを送る。宛先の窓がないか、timeout(ms)以内に処理されなければfalse</summary>
		public static bool SendWMCopyDataNoBlock(IntPtr desthwnd, IntPtr srchwnd, byte[] data, int timeout)
		{
			Control target = Control.FromHandle(desthwnd);
			if (target == null || target.IsDisposed) return false;

			COPYDATASTRUCT cds = new COPYDATASTRUCT();
			cds.cbData = data.Length;
			cds.lpData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, cds.lpData, data.Length);
			IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
			Marshal.StructureToPtr(cds, lParam, false);

			MethodInvoker deliver = delegate
			{
				try
				{
					wndProc.Invoke(target, new object[] { Message.Create(desthwnd, WM_COPYDATA, srchwnd, lParam) });
				}
				finally
				{
					Marshal.FreeHGlobal(cds.lpData);
					Marshal.FreeHGlobal(lParam);
				}
			};
			if (!target.InvokeRequired)
			{
				deliver();
				return true;
			}
			IAsyncResult ar = target.BeginInvoke(deliver);
			return ar.AsyncWaitHandle.WaitOne(timeout);
		}
	}
}
