/// <summary>
/// Sets up the cloud code's web access for this run of the viewer: content goes through the S3 client
/// and the local folder store, as on a desktop (Terminate takes that back when the viewer quits).
/// </summary>
public static class WebWrap
{
    public static void Configure()
    {
        amazon.lib.Win.Configure();
    }

    public static void Terminate()
    {
        amazon.lib.WebStorage.ClientFactory.External = null;
    }
}
