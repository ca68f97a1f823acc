using System;
using System.IO;

/// <summary>Process and file-system facts the viewer asks the system for.</summary>
public static class SystemHelpers
{
    /// <summary>The command line of this process, the program's path first.</summary>
    public static string[] CommandLineArgs { get { return Environment.GetCommandLineArgs(); } }

    /// <summary>True when the file can be opened for writing (an existing file is not changed; a new one is not left behind).</summary>
    public static bool IsFileWritable(string path)
    {
        bool existed = File.Exists(path);
        try
        {
            using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (!existed && File.Exists(path))
            {
                try { File.Delete(path); } catch (Exception) { }
            }
        }
    }
}
