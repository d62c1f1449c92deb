using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("cymeRo.Tests.IsolatedRegistry", "cymeRo.Tests")]

namespace cymeRo.Tests
{
    /// <summary>
    /// Mono keeps the registry in files that every process of the machine shares (~/.mono/registry,
    /// /etc/mono/registry), so test runs in other checkouts would see, and change, the values this run's tests set (the
    /// SDK versions, the camera types switched on): the run gets a registry of its own, in a temporary folder removed
    /// when the run ends. Windows' registry is left as it is. The user's local application data (under Mono the folder
    /// XDG_DATA_HOME names), where the recorder keeps its settings, is the run's own in the same folder.
    /// </summary>
    public sealed class IsolatedRegistry : XunitTestFramework
    {
        static readonly string folder = Path.Combine(Path.GetTempPath(), "cymeRo.Tests-registry-" + Guid.NewGuid().ToString("N"));

        static IsolatedRegistry()
        {
            Type keyHandler = typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
            if (keyHandler == null)
                return;
            foreach (string store in new[] { "user_store", "machine_store" })
                keyHandler.GetField(store, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            };
        }

        public IsolatedRegistry(IMessageSink messageSink) : base(messageSink)
        {
        }
    }
}
