// Stand-in for WPF's PresentationFramework.dll (System.Windows.Shell jump list), which Mono lacks:
// only what MainForm calls. It keeps the recent category and the last applied list in private
// static lists (read by tests through reflection) and touches no shell.
using System.Collections.Generic;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Shell {
	public abstract class JumpItem {
	}

	public class JumpTask : JumpItem {
		public string Title { get; set; }
		public string Description { get; set; }
		public string Arguments { get; set; }
		public string IconResourcePath { get; set; }
		public int IconResourceIndex { get; set; }
	}

	public sealed class JumpList {
		static readonly List<JumpItem> recent = new List<JumpItem>();
		static List<JumpItem> applied = new List<JumpItem>();

		public JumpList(IEnumerable<JumpItem> items, bool showFrequentCategory, bool showRecentCategory) {
			JumpItems = items == null ? new List<JumpItem>() : new List<JumpItem>(items);
		}

		public List<JumpItem> JumpItems { get; }

		public void Apply() {
			applied = new List<JumpItem>(JumpItems);
		}

		public static void AddToRecentCategory(JumpTask jumpTask) {
			recent.Add(jumpTask);
		}
	}
}
