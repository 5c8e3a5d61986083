using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Chromedriver_VelbeBex
{
    /// <summary>
    /// The program started through its own Main on a thread of its own, as a user starts it, and
    /// read or driven through Invoke on its window.
    /// </summary>
    internal sealed class RunningProgram : IDisposable
    {
        private readonly Thread MainThread;

        internal readonly VelbeBex Window;

        internal RunningProgram()
        {
            MainThread =
                new Thread(() =>
                    typeof(VelbeBex).Assembly.EntryPoint.Invoke(null, null));

            // In the background, so that a test that fails with the window open still ends.
            MainThread.IsBackground = true;
            MainThread.SetApartmentState(ApartmentState.STA);
            MainThread.Start();

            WaitFor("the window", () =>
                Application.OpenForms.OfType<VelbeBex>().Any());

            Window =
                Application.OpenForms.OfType<VelbeBex>().First();
        }

        internal T Ui<T>(Func<VelbeBex, T> read)
        {
            return (T)Window.Invoke(read, Window);
        }

        internal string Text(string control)
        {
            return Ui(w => w.Controls[control].Text);
        }

        internal void Click(params string[] buttons)
        {
            Ui(w =>
            {
                foreach (string button in buttons)
                    ((Button)w.Controls[button]).PerformClick();

                return 0;
            });
        }

        /// <summary>
        /// Waits until detection has put its outcome into the driver box.
        /// </summary>
        internal string Detected()
        {
            string[] pending = { "", "Detecting...", "Checking..." };

            WaitFor("detection", () =>
                !pending.Contains(Text("TextBox2")));

            return Text("TextBox2");
        }

        /// <summary>
        /// The dialog with this title once it is open, within seconds; its controls are reached
        /// through Ui.
        /// </summary>
        internal Form Dialog(string title, int seconds = 60)
        {
            Form dialog = null;

            WaitFor("the dialog " + title, () =>
                (dialog = OpenDialog(title)) != null, seconds);

            return dialog;
        }

        internal Form OpenDialog(string title)
        {
            return Ui(w => Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => f != w && f.Visible && f.Text == title));
        }

        /// <summary>
        /// Closes the dialog with this button, or with Close where none is named, and waits until
        /// the job that showed it has ended: each dialog comes at the end of a job, whose last step
        /// enables Refresh again. (A window closed while a dialog's loop still unwinds stays open.)
        /// </summary>
        internal void CloseDialog(Form dialog, string button = null)
        {
            Ui(w =>
            {
                if (button == null)
                    dialog.Close();
                else
                    dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();

                return 0;
            });

            WaitFor("the dialog " + dialog.Text + " to close", () =>
                OpenDialog(dialog.Text) == null &&
                Ui(w => w.Controls["BtnRefresh"].Enabled));
        }

        internal bool Exited(TimeSpan timeout)
        {
            return MainThread.Join(timeout);
        }

        public void Dispose()
        {
            if (MainThread.IsAlive)
            {
                Ui(w =>
                {
                    w.Close();
                    return 0;
                });
            }

            Assert.True(Exited(TimeSpan.FromSeconds(30)), "The program did not end.");
        }

        internal static void WaitFor(string what, Func<bool> condition, int seconds = 60)
        {
            Stopwatch clock = Stopwatch.StartNew();

            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                    throw new TimeoutException("Waited in vain for " + what + ".");

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs the test again in a process of its own, started from this assembly beside the
        /// program's copy, and asserts that it passed there; in that process it returns false and
        /// the test goes on. So each test meets the program as a user does: one start a process,
        /// and Application.StartupPath, where Update writes, is the program's folder (under the test
        /// host it is the test host's). Mono also binds the Windows Forms synchronization context to
        /// the first thread that makes one, so one process holds one start of the program.
        /// </summary>
        internal static bool RanInItsOwnProcess(object test, string method, params string[] arguments)
        {
            return RanInItsOwnProcessBy("mono", "", test, method, arguments);
        }

        /// <summary>
        /// As RanInItsOwnProcess, with that process's clock running ten times as fast (libfaketime's
        /// faketime), so that the program's waits of ten minutes end after one, and the waits here
        /// too are a tenth as long.
        /// </summary>
        internal static bool RanInItsOwnProcessWithAFastClock(object test, string method)
        {
            return RanInItsOwnProcessBy("faketime", "-f \"+0 x10\" mono ", test, method);
        }

        private static bool RanInItsOwnProcessBy(
            string command, string commandArguments, object test, string method, params string[] arguments)
        {
            if (Application.StartupPath ==
                Path.GetDirectoryName(typeof(VelbeBex).Assembly.Location))
            {
                return false;
            }

            ProcessStartInfo start =
                new ProcessStartInfo(
                    command,
                    commandArguments +
                    "\"" + new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath + "\" " +
                    test.GetType().FullName + " " + method + " " +
                    string.Join(" ", arguments));

            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;

            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();

                process.WaitForExit();

                Assert.True(process.ExitCode == 0, output);
            }

            return true;
        }

        private static int Main(string[] args)
        {
            object test =
                Activator.CreateInstance(
                    typeof(RunningProgram).Assembly.GetType(args[0]));

            try
            {
                test.GetType().GetMethod(args[1]).Invoke(test, args.Skip(2).ToArray());

                return 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(ex.InnerException);

                return 1;
            }
            finally
            {
                (test as IDisposable)?.Dispose();
            }
        }
    }
}
