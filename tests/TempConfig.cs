using System;
using System.IO;
using Xunit;

// Environment variables are process-wide: the tests that set them must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleVio.Tests {
    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a new temporary folder, so that no
    /// test touches a real Settings.xml.
    /// </summary>
    public sealed class TempConfig : IDisposable {
        readonly string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TempConfig() {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(Folder, true);
        }
    }
}
