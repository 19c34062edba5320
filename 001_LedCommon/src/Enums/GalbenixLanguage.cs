namespace Led.Common.Enums
{
    using Led.Common.Attributes;

    public enum GalbenixLanguage
    {
        /// <summary>
        /// Each member carries its code and native name through GalbenixLanguageAttribute.
        /// </summary>
        [GalbenixLanguage("en", "English")]
        English = 0,

        [GalbenixLanguage("ru", "Русский")]
        Russian = 1,

        [GalbenixLanguage("fr", "Français")]
        France = 2,

        [GalbenixLanguage("es", "Español")]
        Spanish = 3,
    }
}
