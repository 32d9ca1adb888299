using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeVex.Tests
{
    /// <summary>
    /// Runs the app on the stand-in phone as MainActivity starts it, with typed lines, in a fresh
    /// app data folder and with App's shared state back at its start values.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "velbevex-test-" + Guid.NewGuid().ToString("N"));

        protected PhoneTest()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            foreach (var field in typeof(App).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (!field.IsLiteral && !field.IsInitOnly)
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            // Runs App's static initializer again (TypeInitializer.Invoke does nothing on .NET 10).
            var init = new DynamicMethod("init", null, null, typeof(App), true);
            var il = init.GetILGenerator();
            il.Emit(OpCodes.Call, typeof(App).TypeInitializer);
            il.Emit(OpCodes.Ret);
            ((Action)init.CreateDelegate(typeof(Action)))();
            // No test reaches the code's own server: tests that need one start it and point here.
            Environment.SetEnvironmentVariable("VELBEVEX_SERVER", "127.0.0.1:1");
        }

        /// <summary>Starts the app, types the lines, and returns what the screen printed.</summary>
        protected static string Run(params string[] lines)
        {
            var output = new StringWriter();
            Xamarin.Forms.Platform.Android.Phone.Run(typeof(Droid.MainActivity).Assembly, new StringReader(string.Join("\n", lines) + "\n"), output);
            return output.ToString();
        }

        /// <summary>Runs the phone on the steps' lines; code between the steps runs before the next line.</summary>
        protected static string Phone(IEnumerable<string> steps)
        {
            var output = new StringWriter();
            Xamarin.Forms.Platform.Android.Phone.Run(typeof(Droid.MainActivity).Assembly, new Script(steps.GetEnumerator()), output);
            return output.ToString();
        }

        class Script : TextReader
        {
            readonly IEnumerator<string> steps;
            public Script(IEnumerator<string> steps) { this.steps = steps; }
            public override string ReadLine() { return steps.MoveNext() ? steps.Current : null; }
        }

        protected static void OnMain(Action action) { Xamarin.Forms.Device.BeginInvokeOnMainThread(action); }

        public void Dispose()
        {
            Directory.Delete(DataFolder, true);
        }
    }
}
