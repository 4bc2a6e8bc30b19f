/*
 * Builds a form whose details list gets one row per Timing.timers entry, filled once when the
 * window is made, so later timing isn't shown.
 */
using System.Windows.Forms;

namespace MelsaTor
{
	/// <summary>
	/// Lists each timer of Timing with its accumulated time.
	/// </summary>
	public class TimersWindow : Form
	{
		public ListView list = new ListView();

		public TimersWindow()
		{
			Text = "Timers";
			Width = 500;
			Height = 400;
			list.Dock = DockStyle.Fill;
			list.View = View.Details;
			list.Columns.Add("Timer", 360);
			list.Columns.Add("Time (ms)", 100);
			foreach (var timer in Timing.timers)
			{
				// Elapsed milliseconds are formatted to one decimal place, so 1234.56 shows as
				// 1234.6.
				list.Items.Add(new ListViewItem(new string[] { timer.Key, timer.Value.Elapsed.TotalMilliseconds.ToString("0.0") }));
			}
			Controls.Add(list);
		}
	}
}
