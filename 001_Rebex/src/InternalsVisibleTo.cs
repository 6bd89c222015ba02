// The project sets GenerateAssemblyInfo to false, so its InternalsVisibleTo items are not emitted:
// the web project and the tests see the server's internal classes through these.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("buruwa")]
[assembly: InternalsVisibleTo("Pritemex.Tests")]
