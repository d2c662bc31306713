/*
 * Pairs input text with a kind tag, where SENTENCE is 1 and MODE is 2.
 */
namespace dokudenpa
{
	public enum GakusyuInputType { SENTENCE=1, MODE }

	public class GakusyuInput
	{
		public GakusyuInputType type;
		public string text;
	}
}
