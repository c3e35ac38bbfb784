using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

#pragma warning disable
namespace InstallerStub {
    /// <summary>VersionSource=git; Git=True</summary>
    [GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
    [ExcludeFromCodeCoverage]
    internal static class ThisAssembly {
        internal const string AssemblyConfiguration = "Release";
        internal const string AssemblyFileVersion = "0.1.16.57995";
        internal const string AssemblyInformationalVersion = "0.1.16+e28b39faa5";
        internal const string AssemblyName = "InstallerStub";
        internal const string AssemblyTitle = "InstallerStub";
        internal const string AssemblyVersion = "0.1.0.0";
        internal const string GitCommitId = "e28b39faa5459bc274353d9d7672ddd6d4f1ea17";
        internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(638804817900000000L, global::System.DateTimeKind.Utc);
        internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638804817900000000L, global::System.DateTimeKind.Utc);
        internal const bool IsPrerelease = false;
        internal const bool IsPublicRelease = true;
        internal const string RootNamespace = "InstallerStub";
    }
}
