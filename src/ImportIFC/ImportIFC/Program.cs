using System;

namespace ImportIFC
{
    /// <summary>The importer's entry point (its App has no XAML to generate one): runs the App with the command line.</summary>
    static class Program
    {
        [STAThread]
        static int Main()
        {
            return new App().Run();
        }
    }
}
