/*
 * Keeps every text in messages and passes it with a color to MessageAdded subscribers; the helpers
 * only pick the color: gray for debug, black for plain, red for both error kinds.
 */
using System.Collections.Generic;
using System.Drawing;

namespace MelsaTor
{
	public class Log
	{
		private MessageAddedDelegate ecoli_log_MessageAdded;
		public event MessageAddedDelegate MessageAdded
		{
			add { ecoli_log_MessageAdded += value; }
			remove { ecoli_log_MessageAdded -= value; }
		}

		public void LogMessage(Color color, string text)
		{
			messages.Add(text);
			// Without subscribers the delegate is null, so the call is skipped.
			if (ecoli_log_MessageAdded != null)
			{
				ecoli_log_MessageAdded(color, text);
			}
		}

		public void DebugMessage(string text)
		{
			LogMessage(Color.Gray, text);
		}

		public void LogMessage(string text)
		{
			LogMessage(Color.Black, text);
		}

		public void RecoverableError(string text)
		{
			LogMessage(Color.Red, text);
		}

		public void FatalError(string text)
		{
			LogMessage(Color.Red, text);
		}

		public List<string> messages = new List<string>();
	}
}
