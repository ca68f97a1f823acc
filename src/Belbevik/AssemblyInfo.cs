// The tests name the pipe protocol's ids (Belbevik.Program's enums).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Apps.Tests")]
