using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace IxdaVia.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder before any
/// test reads Config's or AvatarHelper's static paths, so no test touches the user's folders.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixdavia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}
