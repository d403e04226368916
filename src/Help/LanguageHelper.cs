/*
 * Looks up localized strings from XAML resource dictionaries packed into the application.
 * LangRdTrans maps the setup's language code and UI culture name to a resource file name. GetValue
 * loads that dictionary, finds the key and substitutes the app name.
 */
using AutoXSetup.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AutoXSetup.Help
{
    public class LanguageHelper
    {
        /// <summary>
        /// The language-region names matched by their language part in LangRdTrans; any code not
        /// among them falls back to en-US.
        /// </summary>
        public static List<string> InnerLanguagesList = new List<string>() { "vi-VN", "tr-TR", "th-TH", "ru-RU", "pt-PT", "ko-KR", "ja-JP", "it-IT", "id-ID", "hi-IN", "fr-FR", "es-ES", "en-US", "de-DE", "bn-BD", "ar-SA" };
        public static string GetValue(string key)
        {
            ResourceDictionary dict = new ResourceDictionary();
            try
            {
                var langcode = SetupInfo.Current.LangCode;
                var langname = SetupInfo.Current.UICulture_Name;
                string lang_name = LangRdTrans(langcode, langname);
                // A mapped name with no matching packed file makes this assignment throw, and the
                // catch loads en-US instead.
                dict.Source = new System.Uri("pack://application:,,,/AutoXSetup;component/Lang/" + lang_name + ".xaml", System.UriKind.RelativeOrAbsolute);
            }
            catch
            {
                dict.Source = new System.Uri("pack://application:,,,/AutoXSetup;component/Lang/en-US.xaml", System.UriKind.RelativeOrAbsolute);
            }
            // Keys are compared as text. A key that is absent returns "".
            foreach (var mkeys in dict.Keys)
            {
                if (mkeys.ToString() == key)
                {
                   
                    // A fixed placeholder string inside each value is replaced with the configured
                    // app name.
                    return dict[key].ToString().Replace("АвтоКликер", SetupInfo.Current.AppName);
                }
            }
            return "";
        }
        public static string LangRdTrans(string langCode, string langName)
        {
            try
            {
                if (!string.IsNullOrEmpty(langCode))
                {
                    // Chinese is handled apart: zh-HK, zh-MO and zh-TW map to "zh-Hant", and any
                    // other culture name, such as zh-CN, passes through unchanged.
                    if (langCode == "zh")
                    {
                        if (langName == "zh-HK" || langName == "zh-MO" || langName == "zh-TW")
                        {
                            return "zh-Hant";
                        }
                        else
                        {
                            return langName;
                        }
                    }
                    else
                    {
                        // Matches the part before '-'. For example, "fr" gives "fr-FR", while "nl"
                        // gives "en-US" because no entry starts with "nl".
                        string lang_name = InnerLanguagesList.FirstOrDefault(code => code.Split('-')[0] == langCode);
                        if (lang_name == null)
                        {
                            return "en-US";
                        }
                        else
                        {
                            return lang_name;
                        }
                    }
                }
                else
                {
                    // With no language code, the culture name is used as the file name unchanged.
                    return langName;
                }
            }
            catch (Exception)
            {
                return "en-US";
            }
        }
    }
}
