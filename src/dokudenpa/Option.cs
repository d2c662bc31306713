using System.Linq;

namespace dokudenpa
{
	/// <summary>
	/// Configuration class
	/// </summary>
	public class Option
	{
		/// <summary>
		/// Database name.
		/// </summary>
		public string databasename = null;
		/// <summary>
		/// Max length of generated sentence.
		/// </summary>
		public int maxlength;
		/// <summary>
		/// End mark for generated sentence.
		/// </summary>
		public string lineend;
		/// <summary>
		/// RegExp string to delete word when learning.
		/// </summary>
		public string deleteRegexp;
		/// <summary>
		/// RegExp sting to judge end of sentence when learning.
		/// </summary>
		public string bunsyoRegexp;
		/// <summary>
		/// RegExp string to judge uncompleted sentence when learning.
		/// </summary>
		public string notBunsyoRegexp;
		/// <summary>
		/// Talk mode for generation.
		/// </summary>
		public string mode;
		/// <summary>
		/// Flag for reading mecab output sentence from database.
		/// </summary>
		public bool isSQLEnable = false;
		/// <summary>
		/// Flag for reading mecab output sentence from simple text file.
		/// </summary>
		public bool isExternalFileEnable = false;
		/// <summary>
		/// Flag for tracing messages.
		/// </summary>
		public bool isTraceWnd = false;
		/// <summary>
		/// Show sentence for learn as OSD balloon.
		/// </summary>
		public bool isBalloonHint = false;
		/// <summary>
		/// Flag for using mecab as a morphological analyzer.
		/// </summary>
		public bool isMecabUse = false;
		/// <summary>
		/// Flag for continuing teaching by a teacher.
		/// </summary>
		public bool isBusyOnGakusyu = false;
	}
}
