/*
 * A plain pair of a code and a language text, with no logic.
 */
namespace AutoXSetup.ViewModel
{
    /// <summary>
    /// 语言代码与区域代码的对应
    /// </summary>
    public class ArchiveLanguage
    {
        public string Code { get; set; }

        public string Language { get; set; }
    }
}
