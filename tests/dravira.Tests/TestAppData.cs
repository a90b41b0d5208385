using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share one app-data folder, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dravira.Tests
{
    internal static class TestAppData
    {
        /// <summary>
        /// Points the app-data folder at a new temp folder before any test touches it.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAtTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "dravira-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        internal static string FileIn(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraviRa", fileName);
        }
    }
}
