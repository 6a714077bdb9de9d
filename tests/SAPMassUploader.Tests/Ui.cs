using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace SAPMassUploader.Tests
{
    /// <summary>
    /// Drives the program's forms from a test: private members by name, and the modal dialogs the program
    /// opens answered in order, each by the form the program shows.
    /// </summary>
    public static class Ui
    {
        public static object Get(object target, string name)
        {
            // Base types are searched as well, because private members of a base are not found
            // through the derived type. Fields are tried before properties.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(target);
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (p != null) return p.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        public static T Get<T>(object target, string name) => (T)Get(target, name);

        public static object Call(object target, string method, params object[] args)
        {
            // The first method with this name and argument count is used; overloads are told apart
            // by count only.
            var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(m.IsStatic ? null : target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; } // with the program's own stack
        }

        /// <summary>Raises a control's handler as its click does.</summary>
        public static void Click(Form form, string handler) => Call(form, handler, form, EventArgs.Empty);

        /// <summary>The main window, shown; when it is disposed, so are the timers it started, so that none ticks into a later test.</summary>
        public static MainForm NewMainForm(string launchPath = null)
        {
            var form = new MainForm(launchPath);
            form.Disposed += (s, e) =>
            {
                // Every Timer field is disposed, whether or not it was started.
                foreach (var field in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(Timer)))
                    (field.GetValue(form) as Timer)?.Dispose();
            };
            form.Show();
            // Lets messages queued while the form was shown run before the test goes on.
            Application.DoEvents();
            return form;
        }

        /// <summary>Runs the action; each modal window that opens meanwhile is passed to the next answer. Returns the texts the windows showed.</summary>
        public static List<string> Answering(Action action, params Action<Form>[] answers)
        {
            var shown = new List<string>();
            // Windows open before the action are never taken for its dialogs.
            var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var queue = new Queue<Action<Form>>(answers);
            Exception failure = null;
            // A WinForms timer ticks only while a message loop runs, including the modal loop of a
            // dialog the action opens. It polls every 60 ms.
            var timer = new Timer { Interval = 60 };
            timer.Tick += (s, e) =>
            {
                // At most one new window is handled per tick.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !known.Contains(f) && f.Visible && f.Modal);
                if (dialog == null) return;
                known.Add(dialog);
                shown.Add(Text(dialog));
                if (queue.Count == 0)
                {
                    // Only the first failure is kept. The window is cancelled so the action can
                    // return.
                    failure = failure ?? new InvalidOperationException("unexpected window: " + Text(dialog));
                    dialog.DialogResult = DialogResult.Cancel;
                    return;
                }
                var answer = queue.Dequeue();
                // Answered from the message loop, so that windows the answer opens are answered in turn.
                dialog.BeginInvoke(new Action(() =>
                {
                    try { answer(dialog); }
                    catch (Exception ex)
                    {
                        failure = failure ?? ex;
                        dialog.DialogResult = DialogResult.Cancel;
                    }
                }));
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            // Thrown only once the action has returned and no dialog is still waiting.
            if (failure != null) throw new Xunit.Sdk.XunitException("dialog answer failed: " + failure);
            // Leftover answers mean that windows the test expected never opened.
            Assert.True(queue.Count == 0, "windows expected but not shown: " + queue.Count + "; shown: " + string.Join(" | ", shown));
            return shown;
        }

        /// <summary>All texts a window shows: its title, labels and (for Mono's message box) its message.</summary>
        public static string Text(Control c)
        {
            var parts = new List<string> { c.Text };
            var msg = c.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            // Mono's message box keeps its message in this private field, not in a label.
            if (msg != null) parts.Add(msg.GetValue(c) as string);
            foreach (Control child in c.Controls)
                if (!(child is TextBoxBase) && !(child is ComboBox)) parts.Add(Text(child));
            return string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        public static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control child in c.Controls)
            {
                if (child is T t) yield return t;
                foreach (var d in All<T>(child)) yield return d;
            }
        }

        /// <summary>Presses the button whose text contains the given text.</summary>
        public static Action<Form> Press(string buttonText) => f =>
        {
            // "&" marks a mnemonic and is stripped. The match is on part of the text, so "OK" also
            // matches a longer label.
            var button = All<Button>(f).First(b => b.Visible && b.Text.Replace("&", "").Contains(buttonText));
            button.PerformClick();
            // If the click did not close the window, the button's DialogResult is applied by hand.
            if (f.Visible && button.DialogResult != DialogResult.None) f.DialogResult = button.DialogResult;
        };

        /// <summary>Answers a file dialog with the path (its file name box, then Open/Save).</summary>
        public static Action<Form> ChooseFile(string path) => f =>
        {
            // The exact type skips combo boxes of derived types. The editable DropDown style marks
            // the file name box.
            var nameBox = All<ComboBox>(f).First(cb => cb.GetType() == typeof(ComboBox) && cb.DropDownStyle == ComboBoxStyle.DropDown);
            nameBox.Text = path;
            All<Button>(f).First(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
        };

        /// <summary>Types into the first text box of the window, then presses OK.</summary>
        public static Action<Form> Type(string text) => f =>
        {
            // Only the first text box is filled.
            All<TextBox>(f).First().Text = text;
            Press("OK")(f);
        };
    }
}
