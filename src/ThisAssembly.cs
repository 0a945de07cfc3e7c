using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// This class contains data that is consistent with the build-generated values.
/// It is not intended to be used from any programmatic API.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.1.22.7556";
    internal const string AssemblyInformationalVersion = "1.1.22+1d84360f63";
    internal const string AssemblyName = "Resto.Front.Api.ReportMetricsPlugin";
    internal const string AssemblyTitle = "Resto.Front.Api.ReportMetricsPlugin";
    internal const string AssemblyVersion = "1.1.0.0";
    internal const string GitCommitId = "1d84360f636252887c55586d2eec7973839b1ba3";
    internal static readonly DateTime GitCommitDate = new DateTime(639010518850000000, DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Resto.Front.Api.ReportMetricsPlugin";
}
