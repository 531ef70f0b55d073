using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AlsaLix.Forms.Tools;

namespace AlsaLix.Tests
{
    /// <summary>
    /// Runs a form's own handlers on one STA thread with a message loop, answering the modal
    /// dialogs they open: an InputForm gets the next queued answer, any other dialog is closed.
    /// </summary>
    internal static class Ui
    {
        public static readonly Queue<string> Answers = new Queue<string>();
        public static readonly List<string> Messages = new List<string>();

        private static readonly BlockingCollection<Action> Work = StartThread();

        /// <summary>
        /// The forms live on one thread for the whole run, so every step is handed to it.
        /// </summary>
        private static BlockingCollection<Action> StartThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var timer = new System.Windows.Forms.Timer {Interval = 100};
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
                while (true)
                {
                    if (work.TryTake(out var action, 20)) action();
                    else Application.DoEvents();
                }
            }) {IsBackground = true};
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(Action body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            done.Wait();
            if (error != null) throw new Exception("UI step failed", error);
        }

        private static void AnswerDialogs()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(v => v.Modal).ToArray())
            {
                if (form is InputForm input)
                {
                    Field<TextBox>(input, "Textbox").Text = Answers.Count > 0 ? Answers.Dequeue() : string.Empty;
                    Call(input, "button1_Click");
                }
                else
                {
                    Messages.Add(string.Join(" ", form.Controls.Cast<Control>().Select(v => v.Text)));
                    form.Close();
                }
            }
        }

        public static T Field<T>(object target, string name) =>
            (T) target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public static void Call(object target, string handler, EventArgs args = null) =>
            target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(target, new object[] {null, args ?? EventArgs.Empty});

        /// <summary>
        /// Pumps messages until the condition holds; fails after the timeout.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met; dialogs: " + string.Join(" | ", Messages));
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Selects the rows with the given texts, as a click would.
        /// </summary>
        public static void Select(ListView list, params string[] texts)
        {
            foreach (ListViewItem item in list.Items) item.Selected = texts.Contains(item.Text);
        }

        public static string[] Texts(ListView list) => list.Items.Cast<ListViewItem>().Select(v => v.Text).ToArray();
    }
}
