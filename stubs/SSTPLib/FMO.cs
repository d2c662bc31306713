// Stand-in for SSTPLib's FMO, the Windows file-mapping object through which a program publishes
// its window handle: here a block of unmanaged memory in this process.
using System;
using System.Runtime.InteropServices;

namespace SSTPLib
{
	public class FMO
	{
		public IntPtr m_hNativeAddress = Marshal.AllocHGlobal(64 * 1024);
	}
}
