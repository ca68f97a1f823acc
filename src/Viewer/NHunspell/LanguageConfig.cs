namespace NHunspell
{
    /// <summary>A language of the spell engine: its code and its Hunspell dictionary and affix files.</summary>
    public class LanguageConfig
    {
        public string LanguageCode { get; set; }
        public string HunspellDictFile { get; set; }
        public string HunspellAffFile { get; set; }
    }
}
