// .NET Framework has no LibraryImport source generator: the attribute only marks the partial
// methods, whose implementations come from LocalAccountService.Windows.cs (Windows) or the
// netapi32 stand-in (elsewhere).
namespace System.Runtime.InteropServices;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class LibraryImportAttribute(string libraryName) : Attribute
{
    public string LibraryName { get; } = libraryName;
    public StringMarshalling StringMarshalling { get; set; }
}

internal enum StringMarshalling
{
    Custom,
    Utf8,
    Utf16
}
