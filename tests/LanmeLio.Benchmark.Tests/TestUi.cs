/*
 * Shared helpers for the window tests: raising clicks through the protected OnClick, pumping the
 * message loop while polling a condition, reading private fields by name, and wiping the history
 * folder or making a fresh temporary folder. Members are found by name at run time, so renaming a
 * field or method in the program breaks the tests only when they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    // Drives Windows Forms from a test: clicks as the user's click raises it, and pumps messages.
    internal static class TestUi
    {
        public static void Click(Control c)
        {
            // OnClick is protected, so it is invoked by reflection with empty event arguments;
            // this runs the same Click handlers a real click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        public static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            // The condition is tested before any pumping, so one that is already true returns at
            // once.
            while (!condition())
            {
                // The timeout is checked only between pumps; with the 10 ms sleep, a 5000 ms
                // timeout allows roughly 500 polls.
                if (clock.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static T Field<T>(object o, string name)
        {
            // Only the object's runtime type is searched, so a private field declared in a base
            // class is not found; a wrong name makes GetField return null and GetValue throw.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static List<FlatButton> Buttons(Control card)
        {
            return card.Controls.OfType<FlatButton>().ToList();
        }

        // Every string a card holds, whatever its fields are called.
        public static List<string> Texts(object o)
        {
            var all = new List<string>();
            // Each type up to object is read with DeclaredOnly, so private fields of base classes
            // are included and none is counted twice.
            for (Type t = o.GetType(); t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType == typeof(string) && f.GetValue(o) != null) all.Add((string)f.GetValue(o));
                }
            }
            return all;
        }

        // History.Folder lies under XDG_DATA_HOME, which the test command points at a temporary folder.
        public static void ClearHistory()
        {
            // The assert runs before the delete, so a History.Folder outside XDG_DATA_HOME stops
            // the test before anything is removed.
            Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "XDG_DATA_HOME is not set", History.Folder);
            if (Directory.Exists(History.Folder)) Directory.Delete(History.Folder, true);
        }

        public static string TempDir()
        {
            // A new GUID in "N" form gives every call its own folder; nothing here deletes it
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "lanmelio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
