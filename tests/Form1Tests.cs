/*
 * Exercises Form1 against real OneSegPc processes started from the test output directory. Tests
 * start viewers, open the form and select one through Open. They pump messages so the form's timer
 * refreshes, then inspect listBox1, label1, button1 and the private tray icon. Parallel runs are
 * disabled because tests count OneSegPc processes machine-wide, and finally blocks end started
 * processes so later counts stay accurate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZeroSeg
{
	public class Form1Tests
	{
		/// <summary>
		/// Full path, since tests compare it with MainModule file names.
		/// </summary>
		private static readonly string StandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OneSegPc");

		private static Process Start(string file, string arguments = "")
		{
			// Without the shell, the returned Process and its Id belong to the started program
			// itself.
			return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
		}

		private static void End(Process process)
		{
			// Waiting afterwards ensures the process is gone before the next process count.
			if (!process.HasExited)
			{
				process.Kill();
			}
			process.WaitForExit();
		}

		// Lets the form's timer tick, as Application.Run would.
		private static void Pump(int milliseconds)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < milliseconds)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		private static NotifyIcon Tray(Form1 form)
		{
			// Reflection reads the private field; a renamed field makes GetField return null and
			// GetValue throw.
			return (NotifyIcon)typeof(Form1).GetField("notifyIcon1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
		}

		private static int IndexOf(ListBox list, Process process)
		{
			// Matches by text prefix, e.g. process 1234 matches "1234: OneSegPc, HandleCount =
			// 57"; FindIndex gives -1 when unlisted.
			return list.Items.Cast<object>().ToList().FindIndex(i => i.ToString().StartsWith(process.Id + ": OneSegPc, HandleCount = "));
		}

		private static int[] Ids()
		{
			// Snapshot used to tell newly started viewers from those already running.
			return Process.GetProcessesByName("OneSegPc").Select(p => p.Id).ToArray();
		}

		// Opens Form1 as Application.Run does and selects the given viewer in its list.
		private static Form1 Open(Process viewer)
		{
			Form1 form = new Form1();
			form.Show();
			ListBox list = (ListBox)form.Controls["listBox1"];
			// An unlisted viewer yields -1, which leaves nothing selected.
			list.SelectedIndex = IndexOf(list, viewer);
			return form;
		}

		[Fact]
		public void ListsEachViewerAndKeepsTheSelection()
		{
			Process first = Start(StandIn);
			Process second = Start(StandIn);
			try
			{
				using (Form1 form = Open(second))
				{
					ListBox list = (ListBox)form.Controls["listBox1"];
					Label label = (Label)form.Controls["label1"];
					Assert.Equal("ZERO SEG CLIP", form.Text);
					Assert.Equal("ZERO SEG CLIP", Tray(form).Text);
					Assert.True(IndexOf(list, first) >= 0);
					// The refresh must keep the selection on the second viewer's entry, not reset
					// it.
					Pump(1200);
					Assert.Equal(IndexOf(list, second), list.SelectedIndex);
					Assert.Contains("ProcessId: " + second.Id + Environment.NewLine, label.Text);
					Assert.Contains("MainModule: " + StandIn + Environment.NewLine, label.Text);
					End(second);
					Pump(1200);
					// Once the selected viewer's entry drops out, selection must fall back to the
					// first item.
					Assert.Equal(-1, IndexOf(list, second));
					Assert.Equal(0, list.SelectedIndex);
					End(first);
					Pump(1200);
					Assert.Empty(list.Items);
					Assert.Equal("", label.Text);
					Assert.False(form.Controls["button1"].Enabled);
				}
			}
			finally
			{
				// Ending again is harmless, since End skips Kill for exited processes.
				End(first);
				End(second);
			}
		}

		[Fact]
		public void ButtonRestartsTheSelectedViewer()
		{
			Process viewer = Start(StandIn);
			Process[] restarted = new Process[0];
			try
			{
				using (Form1 form = Open(viewer))
				{
					// The restart must be complete when PerformClick returns, so this snapshot
					// isolates the new viewer.
					int[] before = Ids();
					((Button)form.Controls["button1"]).PerformClick();
					restarted = Process.GetProcessesByName("OneSegPc").Where(p => !before.Contains(p.Id)).ToArray();
					Assert.True(viewer.HasExited);
					Assert.Equal(StandIn, Assert.Single(restarted).MainModule.FileName);
				}
			}
			finally
			{
				End(viewer);
				// Restarted viewers were not started here, so they are ended here too.
				Array.ForEach(restarted, End);
			}
		}

		[Fact]
		public void FailedRestartShowsTheBalloon()
		{
			int[] before = Ids();
			// The parent does not reap the killed viewer, so it never seems to exit.
			Process parent = Start("/bin/sh", "-c \"'" + StandIn + "' & exec sleep 30\"");
			int[] viewer = new int[0];
			try
			{
				// The viewer is the shell's child, so its Id is found by diffing process lists,
				// polling up to five seconds.
				Assert.True(SpinWait.SpinUntil(() => (viewer = Ids().Except(before).ToArray()).Length > 0, 5000));
				using (Form1 form = Open(Process.GetProcessById(viewer[0])))
				{
					Stopwatch watch = Stopwatch.StartNew();
					((Button)form.Controls["button1"]).PerformClick();
					// The click must give up within 4 to 8 seconds and start no second viewer.
					Assert.InRange(watch.ElapsedMilliseconds, 4000, 8000);
					Assert.Equal(viewer, Ids().Except(before));
					Assert.Equal("再起動失敗" + Environment.NewLine + "デバイスを抜いて再挿入頼むっす", Tray(form).BalloonTipText);
				}
			}
			finally
			{
				End(parent);
				// Ending the parent orphans the killed viewer so it can be reaped.
				SpinWait.SpinUntil(() => !Ids().Intersect(viewer).Any(), 30000);
			}
		}

		[Fact]
		public void WatchOutlivesOtherProcessesEnding()
		{
			// A shell spawning short-lived processes makes processes exit while timer1_Tick
			// enumerates them; the calls must not throw.
			Process loop = Start("/bin/sh", "-c \"while :; do /bin/true; done\"");
			try
			{
				using (Form1 form = new Form1())
				{
					MethodInfo tick = typeof(Form1).GetMethod("timer1_Tick", BindingFlags.Instance | BindingFlags.NonPublic);
					for (int i = 0; i < 100; i++)
					{
						tick.Invoke(form, new object[] { null, EventArgs.Empty });
					}
				}
			}
			finally
			{
				End(loop);
			}
		}

		[Fact]
		public void LeftClickOnTheTrayTogglesTheWindow()
		{
			using (Form1 form = new Form1())
			{
				form.Show();
				MethodInfo onMouseUp = typeof(NotifyIcon).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic);
				Action<MouseButtons> click = button => onMouseUp.Invoke(Tray(form), new object[] { new MouseEventArgs(button, 1, 0, 0, 0) });
				click(MouseButtons.Left);
				Pump(500);
				Assert.False(form.Visible);
				Assert.Equal(FormWindowState.Minimized, form.WindowState);
				// A right click must not toggle; the next left click restores the window.
				click(MouseButtons.Right);
				Assert.False(form.Visible);
				click(MouseButtons.Left);
				Assert.True(form.Visible);
				Assert.True(form.ShowInTaskbar);
				Assert.Equal(FormWindowState.Normal, form.WindowState);
			}
		}

		[Fact]
		public void ExitMenuClosesTheFormAndItsTrayIcon()
		{
			Form1 form = new Form1();
			form.Show();
			bool trayDisposed = false;
			Tray(form).Disposed += (sender, e) => trayDisposed = true;
			// Clicking the named exit item must dispose both the form and the tray icon, so no
			// using block is needed.
			Tray(form).ContextMenuStrip.Items["ExitMenu"].PerformClick();
			Assert.True(form.IsDisposed);
			Assert.True(trayDisposed);
		}
	}
}
