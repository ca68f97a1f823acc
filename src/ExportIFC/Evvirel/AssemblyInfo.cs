// The tests run the exporter's worker entry (Program.OnExport) as the service's call does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Importers.Tests")]
