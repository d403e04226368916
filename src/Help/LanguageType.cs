namespace AutoXSetup.Help
{
    /// <summary>
    /// 语言
    /// </summary>
    public enum LanguageType
    {
        /// <summary>
        /// 简体中文
        /// </summary>
        [Language("简体中文", "zh-CN")]
        Chinese,
        /// <summary>
        /// English
		/// </summary>
		[Language("English", "en-US")]
        English,
		/// <summary>
		/// 日本語
		/// </summary>
		[Language("日本語", "ja-JP")]
        Japanese,
		/// <summary>
		/// 한국어
		/// </summary>
		[Language("한국어", "ko-KR")]
        Korean,
		/// <summary>
		/// Русский
		/// </summary>
		[Language("Русский", "ru-RU")]
        Russian,
		/// <summary>
		/// Français
		/// </summary>
		[Language("Français", "fr-FR")]
        French,
		/// <summary>
		/// Deutsche
		/// </summary>
		[Language("Deutsche", "de-DE")]
        German,
		/// <summary>
		/// ไทย
		/// </summary>
		[Language("ไทย", "th-TH")]
        Thai,
		/// <summary>
		/// Tiếng Việt
		/// </summary>
		[Language("Tiếng Việt", "vi-VN")]
        Vietnamese,
		/// <summary>
		/// Español
		/// </summary>
		[Language("Español", "es-ES")]
        Spanish,
		/// <summary>
		/// Português
		/// </summary>
		[Language("Português", "pt-PT")]
        Portuguese,
		/// <summary>
		/// 中文-繁体
		/// </summary>
		[Language("中文-繁体", "zh-Hant")]
        Chinese_Hant,
        /// <summary>
        /// Hindi
        /// </summary>
        [Language("Hindi", "hi-IN")]
        Hindi,
        /// <summary>
        /// Arab
        /// </summary>
        [Language("Arab", "ar-SA")]
        Arab,
        /// <summary>
        /// Bengali
        /// </summary>
        [Language("Bengali", "bn-BD")]
        Bengali,
        /// <summary>
        /// Italian
        /// </summary>
        [Language("Italian", "it-IT")]
        Italian,
        /// <summary>
        /// Turkish
        /// </summary>
        [Language("Turkish", "tr-TR")]
        Turkish,
        /// <summary>
        /// Indonesian
        /// </summary>
        [Language("Indonesian", "id-ID")]
        Indonesian,
    }
}
