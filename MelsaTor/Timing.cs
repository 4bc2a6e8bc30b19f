/*
 * Keeps named stopwatches in one shared static dictionary, so time under a name adds up across
 * repeated start and stop pairs until ClearTimers.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MelsaTor {
	public static class Timing {
		public static Dictionary<string, Stopwatch> timers = new Dictionary<string, Stopwatch>();
		public static void StartTimer(string name) {
			if (!timers.ContainsKey(name)) {
				Stopwatch sw = new Stopwatch();
				timers[name] = sw;
				sw.Start();
			} else {
				Stopwatch sw = timers[name];
				// A second start while running is skipped; starting a stopped Stopwatch resumes
				// adding to its earlier elapsed time.
				if (!sw.IsRunning) {
					sw.Start();
				}
			}
		}
		public static void StopTimer(string name) {
			// Stopping a name that was never started does nothing.
			if (!timers.ContainsKey(name)) {
				return;
			}
			Stopwatch sw = timers[name];
			if (sw.IsRunning) {
				sw.Stop();
			}
		}
		public static void PresentTimers() {
			TimersWindow tw = new TimersWindow();
			tw.Activate();
			tw.Show();
		}
		public static void ClearTimers() {
			timers.Clear();
		}
	}
}
