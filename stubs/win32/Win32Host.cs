// Stand-in for the window side of Windows' user32.dll on Linux: the managed part of libwin32.so, which
// calls Win32Host.Call through Mono's embedding API. It carries out on the control behind a handle the
// edit-control messages that Mono's TextBox ignores, and, as Windows' DefWindowProc turns
// WM_WINDOWPOSCHANGED into WM_SIZE and WM_MOVE (which Mono never sends), sends those to the forms.
// Its setup creates HKCU\Environment and names clipboard format 17, as Windows always has them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class Win32Host {
	const int WM_MOVE = 3, WM_SIZE = 5, WM_GETTEXTLENGTH = 0x0E, EM_SETSEL = 0xB1, EM_REPLACESEL = 0xC2;
	static readonly HashSet<Form> forms = new HashSet<Form>();
	static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

	// HKCU\Environment always exists on Windows; Mono's registry has it only once created.
	static Win32Host() {
		Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Environment").Close();
		new DataFormats.Format("Format17", 17); // Windows' name for its clipboard format CF_DIBV5; Mono has none

	}

	public static IntPtr Call(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) {
		if (msg == -1) { // GetMonitorInfo: the display's bounds and work area as two RECTs
			Rectangle b = Screen.PrimaryScreen.Bounds, w = Screen.PrimaryScreen.WorkingArea;
			Marshal.Copy(new[] { b.Left, b.Top, b.Right, b.Bottom, w.Left, w.Top, w.Right, w.Bottom }, 0, lParam, 8);
			return (IntPtr)1;
		}
		Control c = Control.FromHandle(hWnd);
		if (c == null)
			return IntPtr.Zero;
		if (c.InvokeRequired) // SendMessage runs on the window's thread
			return (IntPtr)c.Invoke(new Func<IntPtr>(() => Call(hWnd, msg, wParam, lParam)));
		Hook(c.TopLevelControl as Form);
		TextBoxBase t = c as TextBoxBase;
		switch (msg) {
			case WM_GETTEXTLENGTH:
				return (IntPtr)(t != null ? t.TextLength : c.Text.Length);
			case EM_SETSEL:
				if (t != null) {
					int start = (int)wParam, end = (int)lParam;
					if (start < 0)
						t.SelectionLength = 0;
					else {
						if (end < 0 || end > t.TextLength)
							end = t.TextLength;
						t.Select(Math.Min(start, end), Math.Abs(end - start));
					}
				}
				break;
			case EM_REPLACESEL:
				if (t != null) {
					t.SelectedText = Marshal.PtrToStringAnsi(lParam);
					t.ScrollToCaret();
				}
				break;
		}
		return IntPtr.Zero;
	}

	// WM_SIZE and WM_MOVE once for the window's creation, then on each change of size or position.
	static void Hook(Form f) {
		if (f == null || !forms.Add(f))
			return;
		f.Disposed += (s, e) => forms.Remove(f);
		f.Resize += (s, e) => Send(f, WM_SIZE);
		f.Move += (s, e) => Send(f, WM_MOVE);
		MethodInvoker created = () => { Send(f, WM_SIZE); Send(f, WM_MOVE); };
		if (f.IsHandleCreated)
			f.BeginInvoke(created);
		else
			f.HandleCreated += (s, e) => created();
	}

	static void Send(Form f, int msg) {
		if (!f.IsHandleCreated || f.IsDisposed)
			return;
		Size z = f.ClientSize;
		int border = (f.Width - z.Width) / 2; // the client area's origin on the screen
		Point p = new Point(f.Left + border, f.Top + f.Height - z.Height - border);
		int type = f.WindowState == FormWindowState.Minimized ? 1 : f.WindowState == FormWindowState.Maximized ? 2 : 0;
		long l = msg == WM_SIZE ? (ushort)z.Width | (uint)(ushort)z.Height << 16 : (ushort)p.X | (uint)(ushort)p.Y << 16;
		wndProc.Invoke(f, new object[] { Message.Create(f.Handle, msg, (IntPtr)(msg == WM_SIZE ? type : 0), (IntPtr)l) });
	}
}
