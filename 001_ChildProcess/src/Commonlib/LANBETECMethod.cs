namespace Commonlib;

public class LANBETECMethod
{
    /// <summary>
    /// 获取语言文本(如果当前语言下不存在则取默认语言下的文本)
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static string GetLanguageText(string key)
    {
        // This only forwards the call; the zh-CN fallback happens in LanguageMethod.
        return LanguageMethod.GetLanguageText(key);
    }
}
