/*
 * A RichTextBox that appends colored text at its end and scrolls there; PostMessage adds a
 * newline, PostMessageNoBreak does not, and the color-less overloads use black.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MelsaTor
{
	public class MessageTextBox : RichTextBox
	{
		public MessageTextBox()
		{
		}

		public void PostMessageNoBreak(Color color, string message)
		{
			SelectionLength = 0;
			// Putting an empty selection at the end makes SelectionColor apply to the appended
			// text.
			SelectionStart = TextLength;
			SelectionColor = color;
			AppendText(message);
			ScrollToCaret();
		}

		public void PostMessage(Color color, string message)
		{
			SelectionLength = 0;
			SelectionStart = TextLength;
			SelectionColor = color;
			AppendText(message + "\n");
			ScrollToCaret();
		}

		public void PostMessageNoBreak(string message)
		{
			PostMessageNoBreak(Color.Black, message);
		}

		public void PostMessage(string message)
		{
			PostMessage(Color.Black, message);
		}
	}
}
