// Stand-in for SSTPLib's SSTP message: builds the request text and its bytes in the message's charset.
using System.Text;

namespace SSTPLib
{
	public enum SSTPCharset { UTF8, ShiftJIS, EUCJP, ISO2022JP }

	public enum SSTPMethod { Send, Notify }

	public class SSTPMessage
	{
		public SSTPMethod Method;
		public SSTPCharset CharSet;
		public int HWnd;
		public string Event;
		public string[] References;

		/// <summary>リクエスト行、ヘッダ、空行</summary>
		public string GetString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(this.Method == SSTPMethod.Notify ? "NOTIFY SSTP/1.1" : "SEND SSTP/1.4").Append("\r\n");
			sb.Append("Sender: ").Append(System.Windows.Forms.Application.ProductName).Append("\r\n");
			sb.Append("Event: ").Append(this.Event).Append("\r\n");
			for (int i = 0; this.References != null && i < this.References.Length; i++)
			{
				sb.Append("Reference").Append(i).Append(": ").Append(this.References[i]).Append("\r\n");
			}
			sb.Append("HWnd: ").Append(this.HWnd).Append("\r\n");
			sb.Append("Charset: ").Append(new string[] { "UTF-8", "Shift_JIS", "EUC-JP", "ISO-2022-JP" }[(int)this.CharSet]).Append("\r\n");
			sb.Append("\r\n");
			return sb.ToString();
		}

		public byte[] GetRequest()
		{
			int[] codepages = { 65001, 932, 51932, 50220 };
			return Encoding.GetEncoding(codepages[(int)this.CharSet]).GetBytes(GetString());
		}
	}
}
