// Part of stubs/Host, not CharitySync code: the attribute the runtime reads (by name) to let the
// host's run-time file type reach the internals of MAUI Essentials (see HostFilePicker).
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;
}
