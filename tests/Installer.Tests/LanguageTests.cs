/*
 * Tests the mapping of language codes to resource names, and the fixed list of 18 languages in
 * SettingService.
 */
using AutoXSetup.Help;
using System;
using System.Linq;
using Xunit;

namespace Installer.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void LangRdTransMapsCodesToResourceNames()
        {
            // zh-TW maps to zh-Hant and pt-BR to pt-PT, an unknown language gives en-US, and an
            // empty first code returns the region code unchanged.
            Assert.Equal("zh-Hant", LanguageHelper.LangRdTrans("zh", "zh-TW"));
            Assert.Equal("zh-CN", LanguageHelper.LangRdTrans("zh", "zh-CN"));
            Assert.Equal("pt-PT", LanguageHelper.LangRdTrans("pt", "pt-BR"));
            Assert.Equal("en-US", LanguageHelper.LangRdTrans("xx", "xx-XX"));
            Assert.Equal("fr-CA", LanguageHelper.LangRdTrans("", "fr-CA"));
        }

        [Fact]
        public void LanguageListHoldsEveryLanguageSortedByFieldName()
        {
            var list = SettingService.Instance.LanguageList.ToList();
            Assert.Equal(18, list.Count);
            // Ordinal order compares character codes, so the field names must be sorted exactly as
            // spelled, with upper case before lower case.
            Assert.Equal(list.Select(l => l.FieldName).OrderBy(n => n, StringComparer.Ordinal), list.Select(l => l.FieldName));
            Assert.Equal("Indonesian", list.Single(l => l.RegionCode == "id-ID").DisplayName);
            Assert.Equal(18, list.Select(l => l.DisplayName).Distinct().Count());
        }
    }
}
