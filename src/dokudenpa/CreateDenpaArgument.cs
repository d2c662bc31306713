/*
 * Bundles an SSTP message, window handle, keyword and result string, all starting empty.
 */
using System;
using SSTPLib;

namespace dokudenpa
{
	public class CreateDenpaArgument
	{
		public SSTPMessage message = null;
		public IntPtr hwnd = IntPtr.Zero;
		public string keyword = null;
		public string result = null;
	}
}
