using System;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.146.9529")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    internal const string AssemblyName = "Sellevan.Notifications.Engine";
    /// <summary>Gets the version of the assembly and its files on disk (e.g. NuGet package).</summary>
    internal const string AssemblyFileVersion = "1.0.29.26420";
    internal static readonly DateTime GitCommitDate = new DateTime(639306925070000000L, DateTimeKind.Utc);
    internal const string GitCommitId = "673427aa85d9cb30364c6231ccba365cb541c86f";
    internal const string AssemblyInformationalVersion = "1.0.29+673427aa85";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    /// <summary>Gets the version number for the assembly as used by .NET.</summary>
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string RootNamespace = "Sellevan.Notifications.Engine";
    /// <summary>Gets the build configuration the assembly was built in.</summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>The default title of MSBuild projects.</summary>
    internal const string AssemblyTitle = "Sellevan.Notifications.Engine";
}
