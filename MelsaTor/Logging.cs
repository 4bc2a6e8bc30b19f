using System.Drawing;

namespace MelsaTor
{
	/// <summary>
	/// Static access to the program's one Log; the main window shows its MessageAdded.
	/// </summary>
	public static class Logging
	{
		public static Log log = new Log();

		public static void LogMessage(Color color, string text)
		{
			log.LogMessage(color, text);
		}

		public static void RecoverableError(string text)
		{
			log.RecoverableError(text);
		}
	}
}
