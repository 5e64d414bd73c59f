using System.CodeDom.Compiler;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.143.54359")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
  internal const string AssemblyName = "Resto.Front.Api.InjenicoTSM";
  internal const string AssemblyFileVersion = "1.0.36.27369";
  internal const string AssemblyInformationalVersion = "1.0.36+6ae9bb2854";
  internal const string AssemblyVersion = "1.0.36.27369";
  internal const string RootNamespace = "InjenicoTSM";
  internal const string AssemblyConfiguration = "Release";
  internal const string GitCommitId = "6ae9bb285496a486d100df7a6364a581b0a26389";
  internal static readonly System.DateTime GitCommitDate = new System.DateTime(638627649620000000, System.DateTimeKind.Utc);
  internal const string AssemblyTitle = "InjenicoTSM";
  internal const bool IsPublicRelease = true;
  internal const bool IsPrerelease = false;
}
