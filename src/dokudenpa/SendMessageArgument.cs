/*
 * Pairs an SSTP message with a window handle, defaulting to null and zero.
 */
using System;
using SSTPLib;

namespace dokudenpa
{
	public class SendMessageArgument
	{
		public SSTPMessage message = null;
		public IntPtr hwnd = IntPtr.Zero;
	}
}
