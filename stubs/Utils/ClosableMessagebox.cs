// Stand-in for the host's closable message box: a small Windows Forms dialog that asks the person to act.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Genetec.UnitCertificationTool.Utils
{
    public static class ClosableMessagebox
    {
        private static readonly ManualResetEvent s_killed = new ManualResetEvent(true);
        private static Control s_uiThread;
        private static Form s_form;

        /// <summary>Set when the box is closed, by its button or by Kill.</summary>
        public static WaitHandle Killed => s_killed;

        /// <summary>Raised (title, message) once the box is on screen, off the window's thread.</summary>
        public static event Action<string, string> Shown;

        /// <summary>Opens the box without waiting for it; a box already open is closed first.</summary>
        public static void Show(string title, string message, string button = "OK")
        {
            Kill();
            s_killed.Reset();
            UiThread().Invoke(new Action(() =>
            {
                var form = new Form { Text = title, Width = 480, Height = 180, FormBorderStyle = FormBorderStyle.FixedDialog, TopMost = true };
                var label = new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(12), Font = new Font(FontFamily.GenericSansSerif, 10) };
                var close = new Button { Text = button, Dock = DockStyle.Bottom, Height = 32 };
                close.Click += (s, e) => form.Close();
                form.Controls.Add(label);
                form.Controls.Add(close);
                form.FormClosed += (s, e) => s_killed.Set();
                form.Shown += (s, e) => ThreadPool.QueueUserWorkItem(_ => Shown?.Invoke(title, message));
                s_form = form;
                form.Show();
            }));
        }

        /// <summary>Closes the box, if one is open.</summary>
        public static void Kill()
        {
            if (s_uiThread != null)
            {
                s_uiThread.Invoke(new Action(() =>
                {
                    s_form?.Close();
                    s_form = null;
                }));
            }
            s_killed.Set();
        }

        /// <summary>The boxes live on one window thread, started with the first box.</summary>
        private static Control UiThread()
        {
            lock (s_killed)
            {
                if (s_uiThread == null)
                {
                    var ready = new ManualResetEvent(false);
                    var thread = new Thread(() =>
                    {
                        var control = new Control();
                        control.CreateControl();
                        IntPtr handle = control.Handle;
                        s_uiThread = control;
                        ready.Set();
                        Application.Run();
                    }) { IsBackground = true, Name = nameof(ClosableMessagebox) };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
                return s_uiThread;
            }
        }
    }
}
