// Stand-in for the MecabCSharp binding: hands the text on to Debian's MeCab (libmecab.so.2) by P/Invoke.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MecabCSharp
{
	public class Mecab
	{
		[DllImport("libmecab.so.2")]
		private static extern IntPtr mecab_new2(string arg);

		[DllImport("libmecab.so.2")]
		private static extern IntPtr mecab_sparse_tostr(IntPtr mecab, byte[] str);

		[DllImport("libmecab.so.2")]
		private static extern IntPtr mecab_strerror(IntPtr mecab);

		private IntPtr mecab;

		public Mecab(string arg)
		{
			this.mecab = mecab_new2(arg);
			if (this.mecab == IntPtr.Zero)
			{
				throw new Exception(FromUtf8(mecab_strerror(IntPtr.Zero)));
			}
		}

		/// <summary>MeCabの出力（-Owakatiなら空白区切りの単語）を返す</summary>
		public string Parse(string str)
		{
			IntPtr result = mecab_sparse_tostr(this.mecab, Encoding.UTF8.GetBytes(str + "\0"));
			if (result == IntPtr.Zero)
			{
				throw new Exception(FromUtf8(mecab_strerror(this.mecab)));
			}
			return FromUtf8(result);
		}

		private static string FromUtf8(IntPtr p)
		{
			int length = 0;
			while (Marshal.ReadByte(p, length) != 0) length++;
			byte[] bytes = new byte[length];
			Marshal.Copy(p, bytes, 0, length);
			return Encoding.UTF8.GetString(bytes);
		}
	}
}
