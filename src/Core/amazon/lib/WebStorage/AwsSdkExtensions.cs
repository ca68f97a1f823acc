using System.Reflection;
using Amazon.S3.Model;

namespace amazon.lib.WebStorage
{
    /// <summary>
    /// A member of the transfer progress that the served AWS SDK keeps internal.
    /// </summary>
    static class AwsSdkExtensions
    {
        static readonly PropertyInfo increment = typeof(TransferProgressArgs).GetProperty("IncrementTransferred", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>Bytes moved since the previous progress report.</summary>
        public static long IncrementTransferred(this TransferProgressArgs e)
        {
            return (long)increment.GetValue(e, null);
        }
    }
}
