using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The preferences are one static set per process, so the tests that touch them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviFen.App.Tests;

internal static class TestSetup
{
    /// <summary>Points LocalApplicationData at a fresh folder, so no real preferences are touched.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jalvifen-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
