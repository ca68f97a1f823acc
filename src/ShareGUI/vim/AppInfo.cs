namespace vim
{
    /// <summary>The product's registry names: Software\{Company}\{ShortName} holds its settings and app locations.</summary>
    public static class AppInfo
    {
        public const string Company = "Daltalia LLC";
        public const string ShortName = "Evvirel4";
    }
}
