using System.Reflection;

namespace SukiyakiLauncher.Services;

/// <summary>
/// Values baked in at build time (the <c>UPLOAD_TOKEN</c> MSBuild property or environment
/// variable, stamped into the assembly's metadata). An ordinary build carries none.
/// </summary>
public static class BuildSecrets
{
    public static string UploadToken { get; } =
        typeof(BuildSecrets).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UploadToken")?.Value ?? "";

    public static bool HasUploadToken => UploadToken.Length > 0;
}
