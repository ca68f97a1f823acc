// The tests drive the sheets window's choice (SheetsChoice), whose window does not run under Mono.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitPlugin.Tests")]
