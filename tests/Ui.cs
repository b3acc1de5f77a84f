/*
 * Reaches the forms' private constructors, fields and methods by reflection, pumps their messages
 * while waiting on a condition, and closes modal forms on a timer. Tests in this assembly are set
 * to run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the programs' own forms on the test's thread, as their message loop would.
static class Ui {
    public static Form Create(string typeName, params string[] args) {
        // Lets awaits inside the form resume on this thread, where Until's DoEvents runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Type type = Type.GetType(typeName, true);
        // The arguments are wrapped so the array reaches a non-public constructor as its single
        // string[] parameter.
        var form = (Form)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { args }, null);
        form.Show();
        return form;
    }

    public static T Get<T>(object target, string name) {
        // An unknown name, or a field not declared on the runtime type itself, gives null from
        // GetField, so this throws.
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static object Call(Type type, object target, string name, params object[] args) {
        return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target, args);
    }

    public static void Until(Func<bool> done) {
        // Gives up with a TimeoutException after 30 seconds, checking every 10 ms.
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done()) {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Answers each message box that opens while the action runs, and returns their captions.
    public static List<string> Answering(Action action) {
        var captions = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) => {
            // The tick runs inside the box's own message loop, and setting DialogResult closes a
            // modal form.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { captions.Add(box.Text); box.DialogResult = DialogResult.OK; }
        };
        timer.Start();
        // The timer is disposed even when the action throws.
        try { action(); } finally { timer.Dispose(); }
        return captions;
    }
}
