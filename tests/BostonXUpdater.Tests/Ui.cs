using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ST200Updater;
using Xunit;

// The serial tests share one pseudo-terminal link and the window's dialogs: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BostonXUpdater.Tests
{
    /// <summary>Drives FrmMain as its user does: opens it, clicks its buttons, answers its dialogs.</summary>
    internal static class Ui
    {
        /// <summary>Where the instrument stand-in links its port; SerialPort.GetPortNames lists it.</summary>
        public const string Link = "/dev/ttyUSB90";

        [DllImport("__Internal")]
        private static extern int mono_runtime_set_main_args(int argc, string[] argv);

        /// <summary>Starts the window as the program does, with FABBRICA as first argument in factory mode.</summary>
        public static FrmMain Open(bool factory = false)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string[] args = Environment.GetCommandLineArgs();
            mono_runtime_set_main_args(factory ? 2 : 1, new[] { args[0], "FABBRICA" });
            FrmMain form = new FrmMain();
            form.Show();
            Application.DoEvents();
            mono_runtime_set_main_args(args.Length, args);
            return form;
        }

        public static T Get<T>(FrmMain form, string name)
        {
            return (T)typeof(FrmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>Clicks the button and waits for the update that it may start.</summary>
        public static List<string> Click(FrmMain form, string button, string file = null)
        {
            return Run(() =>
            {
                Get<Button>(form, button).PerformClick();
                for (DateTime end = DateTime.Now.AddMinutes(2); form.Worker.IsBusy && DateTime.Now < end; Thread.Sleep(5))
                    Application.DoEvents();
                Application.DoEvents();
            }, file);
        }

        /// <summary>Runs the action and answers each dialog that opens meanwhile: a file dialog gets
        /// the file, a message box is read and closed. Returns the messages.</summary>
        public static List<string> Run(Action action, string file = null)
        {
            List<string> messages = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
                        if (!(dialog is FrmMain) && answered.Add(dialog))
                            Answer(dialog, messages, file);
                };
                timer.Start();
                action();
            }
            return messages;
        }

        private static void Answer(Form dialog, List<string> messages, string file)
        {
            FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (text != null)
            {
                messages.Add((string)text.GetValue(dialog));
                dialog.BeginInvoke(new Action(dialog.Close));
                return;
            }
            List<Control> controls = All(dialog).ToList();
            controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static string HexFile(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hex");
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
