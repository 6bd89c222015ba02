// The project sets GenerateAssemblyInfo to false, so the version attributes are written here: the
// version verb prints the file version and the licence check compares licences against it.
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
