/*
 * Watches processes named OneSegPc once a second and lists each one with its id and handle count
 * in a window that lives in the tray. Each tick rebuilds the list, keeps the earlier selection by
 * matching the id before the colon, and shows details for the selected process. When that process
 * goes over 10000 handles, the tick calls the same restart routine as the button. The restart
 * kills the process, waits for it to exit and starts its executable again, or shows a balloon tip
 * if it does not exit. Left-clicking the tray icon shows or hides the form, and the tray menu
 * closes it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace ZeroSeg
{
	public class Form1 : Form
	{
		public Form1()
		{
			this.InitializeComponent();
			this.notifyIcon1.Icon = SystemIcons.Application;
			// Running the tick once before hiding fills the list and label at startup instead of
			// after the first one-second interval.
			this.timer1_Tick(null, new EventArgs());
			base.Visible = false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
				this.notifyIcon1.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.listBox1 = new ListBox();
			this.label1 = new Label();
			this.button1 = new Button();
			this.notifyIcon1 = new NotifyIcon(this.components);
			this.contextMenuStrip1 = new ContextMenuStrip(this.components);
			this.ExitMenu = new ToolStripMenuItem();
			this.contextMenuStrip1.SuspendLayout();
			base.SuspendLayout();
			this.timer1.Enabled = true;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new EventHandler(this.timer1_Tick);
			this.listBox1.Anchor = (AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top);
			this.listBox1.FormattingEnabled = true;
			this.listBox1.HorizontalScrollbar = true;
			this.listBox1.ItemHeight = 12;
			this.listBox1.Location = new Point(12, 12);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new Size(185, 64);
			this.listBox1.TabIndex = 0;
			this.label1.AutoSize = true;
			this.label1.Location = new Point(12, 113);
			this.label1.Name = "label1";
			this.label1.Size = new Size(0, 12);
			this.label1.TabIndex = 1;
			this.button1.Anchor = (AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top);
			this.button1.Location = new Point(12, 82);
			this.button1.Name = "button1";
			this.button1.Size = new Size(185, 23);
			this.button1.TabIndex = 2;
			this.button1.Text = "Restart the \"SEG CLIP\" Now!!";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new EventHandler(this.button1_Click);
			this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
			this.notifyIcon1.Text = "ZERO SEG CLIP";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.MouseUp += new MouseEventHandler(this.notifyIcon1_MouseUp);
			this.contextMenuStrip1.Items.AddRange(new ToolStripItem[]
			{
				this.ExitMenu
			});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new Size(114, 26);
			this.ExitMenu.Name = "ExitMenu";
			this.ExitMenu.Size = new Size(113, 22);
			this.ExitMenu.Text = "終了 (&X)";
			this.ExitMenu.Click += new EventHandler(this.ExitMenu_Click);
			base.AutoScaleDimensions = new SizeF(6f, 12f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(209, 266);
			base.Controls.Add(this.button1);
			base.Controls.Add(this.label1);
			base.Controls.Add(this.listBox1);
			base.Name = "Form1";
			base.ShowInTaskbar = false;
			this.Text = "ZERO SEG CLIP";
			base.WindowState = FormWindowState.Minimized;
			base.ResizeBegin += new EventHandler(this.Form1_ResizeBegin);
			base.Resize += new EventHandler(this.Form1_Resize);
			base.ResizeEnd += new EventHandler(this.Form1_ResizeEnd);
			this.contextMenuStrip1.ResumeLayout(false);
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			// The timer is stopped while the tick runs, so a slow process scan or a restart cannot
			// overlap the next tick; it is re-enabled in the finally block, also when the tick throws.
			this.timer1.Enabled = false;
			try
			{
				// Materialised as an array because it is enumerated several times below.
				Process[] viewers = (from p in Process.GetProcessesByName("OneSegPc")
				where p.ProcessName == "OneSegPc"
				select p).ToArray<Process>();
				if (viewers.Count<Process>() > 0)
				{
					// Clear drops the selection, so its id is saved first, e.g. "1234" from "1234:
					// OneSegPc, HandleCount = 812".
					string selected = (this.listBox1.SelectedIndex >= 0) ? this.listBox1.SelectedItem.ToString().Split(':')[0] : null;
					this.listBox1.Items.Clear();
					foreach (Process process in viewers)
					{
						this.listBox1.Items.Add(process.Id.ToString() + ": " + process.ProcessName + ", HandleCount = " + process.HandleCount.ToString());
					}
					int index = 0;
					int selectedIndex = -1;
					foreach (object item in this.listBox1.Items)
					{
						if (item.ToString().Split(':')[0] == selected)
						{
							selectedIndex = index;
						}
						index++;
					}
					// If the saved id is gone, the first entry is chosen; the list cannot be empty
					// here because viewers has at least one element.
					if (selectedIndex >= 0)
					{
						this.listBox1.SelectedIndex = selectedIndex;
					}
					else if (this.listBox1.Items.Count > 0)
					{
						this.listBox1.SelectedIndex = 0;
					}
					// Only the first process whose id matches the selected entry is used, because
					// of the break.
					foreach (Process selectedProcess in from p in viewers
					where p.Id.ToString() == this.listBox1.SelectedItem.ToString().Split(':')[0]
					select p)
					{
						// A warning line is prefixed above 9500 handles. Above 10000 the restart
						// runs inside this tick while the timer is still disabled.
						this.label1.Text = ((selectedProcess.HandleCount > 9500) ? ("＜＜そろそろ再起動しますよ＞＞" + Environment.NewLine) : "") + "ProcessId: " + selectedProcess.Id.ToString() + Environment.NewLine + "ProcessName: " + selectedProcess.ProcessName + Environment.NewLine + "MainModule: " + selectedProcess.MainModule.FileName + Environment.NewLine + "HandleCount: " + selectedProcess.HandleCount.ToString() + Environment.NewLine + "PrivateMemory: " + selectedProcess.PrivateMemorySize64.ToString() + Environment.NewLine + "VirtualMemory: " + selectedProcess.VirtualMemorySize64.ToString() + Environment.NewLine;
						if (selectedProcess.HandleCount > 10000)
						{
							this.button1_Click(sender, e);
						}
						break;
					}
					this.button1.Enabled = true;
				}
				else
				{
					this.listBox1.Items.Clear();
					this.label1.Text = "";
					this.button1.Enabled = false;
				}
			}
			finally
			{
				this.timer1.Enabled = true;
			}
		}

		private void button1_Click(object sender, EventArgs e)
		{
			// With no selection, selected is null, no process id matches and nothing is restarted.
			string selected = (this.listBox1.SelectedIndex >= 0) ? this.listBox1.SelectedItem.ToString().Split(':')[0] : null;
			this.listBox1.Items.Clear();
			this.label1.Text = "";
			this.button1.Enabled = false;
			Process[] selectedProcesses = (from p in Process.GetProcesses()
			where p.Id.ToString() == selected
			select p).ToArray<Process>();
			foreach (Process process in selectedProcesses)
			{
				// Path and credentials are read before Kill so the restart still has them once the
				// process is gone.
				string filename = process.MainModule.FileName;
				string username = process.StartInfo.UserName;
				SecureString password = process.StartInfo.Password;
				string domain = process.StartInfo.Domain;
				process.Kill();
				int counter = 0;
				while (!process.HasExited)
				{
					// counter rises by two per 100 ms wait, so this branch is reached after about
					// 51 waits, roughly five seconds.
					if (counter++ > 100)
					{
						(from s in ServiceController.GetDevices()
						where s.DisplayName == "GVSC200"
						select s).ToArray<ServiceController>();
						this.notifyIcon1.BalloonTipText = "再起動失敗" + Environment.NewLine + "デバイスを抜いて再挿入頼むっす";
						this.notifyIcon1.ShowBalloonTip(3000);
						return;
					}
					Thread.Sleep(100);
					counter++;
				}
				// Without a user name the executable runs as the current user; otherwise it runs
				// with the stored user, password and domain.
				if (string.IsNullOrEmpty(username))
				{
					Process.Start(filename);
				}
				else
				{
					Process.Start(filename, username, password, domain);
				}
			}
		}

		private void ExitMenu_Click(object sender, EventArgs e)
		{
			base.Close();
		}

		private void notifyIcon1_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				lock (this.o_notifyIcon1_Click)
				{
					base.ShowInTaskbar = true;
					base.Visible = !base.Visible;
					// The window state follows visibility, so a shown form opens Normal and a
					// hidden one is minimized.
					base.WindowState = (base.Visible ? FormWindowState.Normal : FormWindowState.Minimized);
				}
			}
		}

		private void Form1_Resize(object sender, EventArgs e)
		{
			lock (this.o_notifyIcon1_Click)
			{
			}
		}

		private void Form1_ResizeBegin(object sender, EventArgs e)
		{
			lock (this.o_notifyIcon1_Click)
			{
			}
		}

		private void Form1_ResizeEnd(object sender, EventArgs e)
		{
			lock (this.o_notifyIcon1_Click)
			{
			}
		}

		private IContainer components;
		private System.Windows.Forms.Timer timer1;
		private ListBox listBox1;
		private Label label1;
		private Button button1;
		private NotifyIcon notifyIcon1;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem ExitMenu;
		/// <summary>
		/// Lock object shared by the tray click handler and the three resize handlers.
		/// </summary>
		private object o_notifyIcon1_Click = new object();
	}
}
