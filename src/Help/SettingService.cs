/*
 * Manages the UI language at run time through a shared instance. LanguageList is built once by
 * reflecting over the LanguageType enum, keeping the fields that carry a LanguageAttribute.
 * Setting Language resolves the requested tag through LanguageHelper.LangRdTrans and moves the
 * matching Lang/<culture>.xaml dictionary to the end of the application's merged dictionaries, so
 * its strings take precedence. It then raises LanguageChangedHandler and a property change.
 * CurrentItem links a LanguageModel to Language: setting a model switches the language, while
 * setting a string only selects the matching model.
 */
using AutoXSetup.Common;
using AutoXSetup.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace AutoXSetup.Help
{
    public class SettingService : BaseService
    {
        #region 动态切换语言，需III多语言资源文件头Key一样

        public delegate void LanguageChangedEvent(string region);

        public event LanguageChangedEvent LanguageChangedHandler;

        // 语言列表容器
        private List<LanguageModel> _languageList;

        // 全局直接创建对象 
        private static SettingService _instance;

        // 获取当前实例
        public static SettingService Instance
        {
            get
            {
                // Created on first access. The constructor is public, so other instances can also
                // exist, each with its own cached list and selection.
                if (_instance == null)
                {
                    _instance = new SettingService();
                }
                return _instance;
            }
        }
        
        public SettingService()
        {


        }

        public IEnumerable<LanguageModel> LanguageList
        {
            get
            {
                // Built once per instance and then returned from the cache.
                if (_languageList == null)
                {
                    _languageList = new List<LanguageModel>();
                    Type typeFromHandle = typeof(LanguageType);
                    foreach (object item in Enum.GetValues(typeFromHandle))
                    {
                        // Finds the enum member's field by name to read its attribute; members
                        // without a LanguageAttribute are left out.
                        object[] customAttributes = typeFromHandle.GetField(item.ToString()).GetCustomAttributes(typeof(LanguageAttribute), inherit: false);
                        if (customAttributes != null && customAttributes.Length != 0)
                        {
                            LanguageAttribute languageAttribute = (LanguageAttribute)customAttributes[0];
                            _languageList.Add(new LanguageModel
                            {
                                Val = (int)item,
                                FieldName = item.ToString(),
                                DisplayName = languageAttribute.DisplayName,
                                RegionCode = languageAttribute.RegionCode
                            });
                        }
                    }

                    // Sort uses LanguageModel.CompareTo, so entries are ordered by enum field
                    // name, not by display name or numeric value.
                    _languageList.Sort();
                }

                return _languageList;
            }
        }

        public string LangCode
        {
            get
            {
                return langCode;
            }
            set
            {
                langCode = value;
            }
        }
        string langCode;//切换语言是不会切换文化的，所以要重新获取


        private string _language;

        /// <summary>
        /// 设置界面语言
        /// </summary>
        public string Language
        {
            get { return _language; }
            set
            {
                _language = value;
                // LangRdTrans receives LangCode and the requested tag. A null result falls back to
                // en-US, which is also selected in CurrentItem; otherwise the returned tag becomes
                // the language whose dictionary is loaded.
                string tagCur = LanguageHelper.LangRdTrans(LangCode, value);
                //语言无效时设置默认语言 
                if (tagCur == null)
                {
                    _language = "en-US";
                    // Passing a string to CurrentItem only looks up the en-US model; it does not
                    // call back into this setter.
                    CurrentItem = _language;
                }

                else if (tagCur != CurrentItem)
                {
                    // 修正目标语言
                    _language = tagCur;
                }

                // 这段代码有点长，其实就是卸载当前切换的语言资源
                List<ResourceDictionary> dicList = new List<ResourceDictionary>();
                // Copied into a list first so the lookups below search a snapshot of the merged
                // dictionaries.
                foreach (ResourceDictionary dic in Application.Current.Resources.MergedDictionaries)
                {
                    dicList.Add(dic);
                }
                string requestedCulture = @"pack://application:,,,/AutoXSetup;component/Lang/" + _language + ".xaml";
                // Matches the exact pack URI string; for example, "fr-FR" looks for
                // .../Lang/fr-FR.xaml. A dictionary that is not already merged is not loaded, and
                // the lookup falls back to en-US.
                var resourceDictionary = dicList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
                if (resourceDictionary == null)
                {
                    requestedCulture = @"pack://application:,,,/AutoXSetup;component/Lang/en-US.xaml";
                    resourceDictionary = dicList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
                }

                // Removing and re-adding puts the dictionary last. WPF resolves duplicate keys
                // from the last merged dictionary, so its texts override those of the previously
                // active language.
                Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
                // Handlers receive the tag that was originally requested, while _language may hold
                // the corrected one.
                LanguageChangedHandler?.Invoke(value);
                OnPropertyChanged("Language");
            }
        }

        private LanguageModel _currentItem;

        public object CurrentItem
        {
            get
            {
                if (_currentItem == null)
                {
                    // Resolved lazily from Language on the first read and cached until the setter
                    // replaces it.
                    _currentItem = LanguageList.FirstOrDefault<LanguageModel>(item => item.RegionCode.Equals(Language));
                }

                return _currentItem;

            }

            set
            {
                string cul;

                // A string only selects the model with that RegionCode (null if none) and leaves
                // Language unchanged.
                if ((cul = value as string) != null)
                {
                    _currentItem = LanguageList.FirstOrDefault<LanguageModel>(item => item.RegionCode.Equals(cul));
                }
                else
                {
                    LanguageModel lm;

                    if ((lm = value as LanguageModel) != null)
                    {
                        // Setting Language first reloads the resource dictionary, and then the
                        // chosen model is stored. This overwrites any model the Language setter
                        // picked through its en-US fallback.
                        Language = lm.RegionCode;
                        _currentItem = lm;
                    }
                }
                OnPropertyChanged("CurrentItem");
            }
        }
        #endregion
    }

    public class LanguageModel : IComparable<LanguageModel>
    {
        public int Val { get; set; } = -1;

        public string FieldName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string RegionCode { get; set; } = string.Empty;

        /// <summary>
        /// Orders by FieldName using culture-sensitive string comparison.
        /// </summary>
        public int CompareTo(LanguageModel compareModel)
        {
            return FieldName.CompareTo(compareModel.FieldName);
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    class LanguageAttribute : Attribute
    {
        public string DisplayName { get; private set; }


        public string RegionCode { get; private set; }

        /// <summary>
        /// With these defaults, a bare [Language] describes Simplified Chinese as zh-CN.
        /// </summary>
        public LanguageAttribute(string displayName = "简体中文", string regionCode = "zh-CN", [System.Runtime.CompilerServices.CallerMemberName] string fieldName = null)
        {
            this.DisplayName = displayName;
            this.RegionCode = regionCode;
        }
    }
}
