// The project sets GenerateAssemblyInfo to false, so its InternalsVisibleTo items are not emitted:
// the tests see the web administration's internal classes through this.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Pritemex.Tests")]
