/*
 * Looks up localized text by key in embedded XML resources. It tries the current language first
 * and falls back to zh-CN when that lookup yields empty. Each lookup takes the first resource
 * whose name ends in .Source.Language.<lang>.xml, then the first string element whose name
 * attribute equals the key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Commonlib;

public class LanguageMethod
{
    public static string GetLanguageText(string key)
    {
        var result = GetLanguageValue(SystemInfoes.CurrentLanguageName, key);
        if (!string.IsNullOrEmpty(result))
        {
            return result;
        }
        return GetLanguageValue("zh-CN", key);
    }

    private static string GetLanguageValue(string lang, string key)
    {
        try
        {
            // The file is opened and parsed again on every call. For example, "en-US" reads the
            // running app's own <root>.Source.Language.en-US.xml (ChildProcess., SetUp.).
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith($".Source.Language.{lang}.xml"));
            if (name == null) return "";
            using var languageStream = assembly.GetManifestResourceStream(name);

            var doc = XDocument.Load(languageStream);
            var element = doc.Descendants("string")
                .FirstOrDefault(e => (string)e.Attribute("name") == key);
       
            return element?.Value ?? "";
        }
        catch
        {
            // Any load or parse failure turns into an empty string, which makes GetLanguageText
            // fall back.
            return "";
        }
    }
}
