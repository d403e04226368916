/*
 * Picks which package variant this install downloads and builds the URLs to fetch it from.
 * SaveConfigFile reads a parsed config dictionary and gets a role, either by a weighted random
 * draw in ConfigRoleTraffic or from the role file already on disk. It saves that role and passes
 * it with the version table to GetDownLoadURL. GetDownLoadURL looks up the role's name and host
 * entries, builds a primary and a fallback URL through BuildPackageUrl, and writes them with
 * related flags into the shared SetupInfo.Current. Both public entry points swallow every
 * exception, so SetupInfo may be left partly updated.
 */
using AutoXSetup.Common;
using AutoXSetup.Until;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AutoXSetup.Accounts
{
    public class InstallVersion
    {
        /// <summary>
        /// One generator shared by every ConfigRoleTraffic call for the weighted draw.
        /// </summary>
        private static Random random = new Random();
        public static void GetDownLoadURL(Dictionary<string, string> versionDic, string ruleStr, bool isGetDownLoad)
        {
            try
            {
                if (!string.IsNullOrEmpty(ruleStr))
                {
                    // Only one-character roles such as 'a' also set ConfigCurrentVersion, from the
                    // entry keyed by the role itself. If that key is absent, the indexer throws,
                    // the catch below swallows it, and no URL field is set.
                    if (ruleStr.Length < 2)
                        SetupInfo.Current.ConfigCurrentVersion = versionDic[ruleStr];
                }
                var packageName = GetVersionValue(versionDic, ruleStr + "-name");
                var primaryUrl = BuildPackageUrl(GetVersionValue(versionDic, ruleStr + "-host"), packageName);
                var fallbackPackageName = GetFallbackPackageName(packageName);
                SetupInfo.Current.DownLoadURL = primaryUrl;
                SetupInfo.Current.DownLoadFallbackURL = BuildPackageUrl(SetupInfo.AliyunPackageHost, fallbackPackageName);
                SetupInfo.Current.DownloadCdnRole = ruleStr;
                SetupInfo.Current.DownloadCdnHost = GetUrlHost(primaryUrl);
                // True only when the primary URL's host equals this one fixed host name, compared
                // case-insensitively.
                SetupInfo.Current.IsBunnyDownloadRole = string.Equals(SetupInfo.Current.DownloadCdnHost, "download.calrator.example", StringComparison.OrdinalIgnoreCase);
                // Resets the per-selection status values, so each new selection starts with no
                // recorded fallback and no first-download report.
                SetupInfo.Current.HasFallbackToAliyun = false;
                SetupInfo.Current.BunnyFirstDownloadReported = false;
                SetupInfo.Current.BunnyHostResult = "";
            }
            catch (Exception)
            {
            }
        }
        private static string GetVersionValue(Dictionary<string, string> versionDic, string key)
        {
            // A null dictionary or a missing key yields an empty string, which BuildPackageUrl
            // treats as no package or no host.
            return versionDic != null && versionDic.TryGetValue(key, out var value) ? value : "";
        }
        private static string GetFallbackPackageName(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                return "";
            }
            if (!Uri.TryCreate(packageName.Trim(), UriKind.Absolute, out var uri))
            {
                return packageName.Trim().TrimStart('/');
            }
            var path = uri.AbsolutePath.TrimStart('/');
            const string webPackagePrefix = "web/package/";
            return path.StartsWith(webPackagePrefix, StringComparison.OrdinalIgnoreCase)
                ? path.Substring(webPackagePrefix.Length)
                : path;
        }
        /// <summary>
        /// Returns an empty string for anything that is not an absolute URI, including an empty
        /// string.
        /// </summary>
        private static string GetUrlHost(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "";
        }
        /// <summary>
        /// A name that is already an http(s) URL is returned unchanged. Otherwise the name is
        /// joined to host, or to SetupInfo.Current.Package_Start_Link when host is blank. With
        /// neither, the bare name without leading slashes is returned.
        /// </summary>
        public static string BuildPackageUrl(string host, string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                return "";
            }

            packageName = packageName.Trim();
            if (packageName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                packageName.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return packageName;
            }

            string packageRoot = string.IsNullOrWhiteSpace(host)
                ? SetupInfo.Current.Package_Start_Link
                : host;
            if (string.IsNullOrWhiteSpace(packageRoot))
            {
                return packageName.TrimStart('/');
            }

            packageRoot = packageRoot.Trim();
            if (!packageRoot.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !packageRoot.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                packageRoot = "https://" + packageRoot.TrimStart('/');
            }

            packageRoot = NormalizePackageRoot(packageRoot);
            return packageRoot + "/" + packageName.TrimStart('/');
        }
        private static string NormalizePackageRoot(string packageRoot)
        {
            var uriBuilder = new UriBuilder(packageRoot);
            var pathParts = uriBuilder.Path
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            if (pathParts.Count == 0)
            {
                pathParts.Add("web");
                pathParts.Add("package");
            }
            else
            {
                var last = pathParts[pathParts.Count - 1].ToLowerInvariant();
                switch (last)
                {
                    case "package":
                        break;
                    case "web":
                        pathParts.Add("package");
                        break;
                    default:
                        pathParts.Add("web");
                        pathParts.Add("package");
                        break;
                }
            }

            uriBuilder.Path = string.Join("/", pathParts);
            return uriBuilder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }
        /// <summary>
        /// Expects dict['config'] to be a Dictionary&lt;string, object&gt; holding 'isOpen',
        /// 'ab_config' (an ArrayList of dictionaries) and 'version'. Work happens only when both
        /// the 'config' and 'isOpen' keys exist; only the presence of isOpen is checked. Any failed
        /// cast or lookup is swallowed and leaves ConfigRole unchanged.
        /// </summary>
        public static void SaveConfigFile(Dictionary<string, object> dict, bool isGetDownLoad = false)
        {
            try
            {
                var versionRole = "a";
                if (dict.ContainsKey("config"))
                {
                    Dictionary<string, object> configDict = dict["config"] as Dictionary<string, object>;
                    if (configDict.ContainsKey("isOpen"))
                    {
                        // A role is drawn only while no role file exists. Once written, later runs
                        // read the file back and keep the same variant.
                        if (!File.Exists(AccountConfig.locationRolePath))
                        {
                            var rule = (System.Collections.ArrayList)configDict["ab_config"];
                            var abConfig = new List<Dictionary<string, string>>();
                            foreach (var abConf in rule)
                            {
                                // Values are stringified. ConfigRoleTraffic reads only the first
                                // key/value pair of each entry.
                                abConfig.Add(((Dictionary<string, object>)abConf).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()));
                            }
                            versionRole = ConfigRoleTraffic(abConfig, true);
                        }
                        else
                        {
                            versionRole = File.ReadAllText(AccountConfig.locationRolePath, System.Text.Encoding.UTF8);
                        }
                        // Written on both paths, so a role that was read from the file goes back
                        // unchanged.
                        AutoXSetup.Until.Utils.TxtFileOverwrite(AccountConfig.locationRolePath, versionRole);

                        var versionRule = (Dictionary<string, object>)configDict["version"];
                        GetDownLoadURL(versionRule.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()),
                            versionRole,
                            isGetDownLoad);
                        SetupInfo.Current.ConfigRole = versionRole;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Each entry's first value is a weight, scaled by 100 and rounded, and its first key is
        /// the role. With a=0.3 and b=0.7 the total is 100: a roll of 0 to 29 gives 'a', and 30 to
        /// 99 gives 'b'. A null or empty list yields 'a'. So does a zero total, because Next(0,0)
        /// returns 0 and no running sum exceeds it. Any exception, such as a negative total, also
        /// yields 'a'.
        /// </summary>
        public static string ConfigRoleTraffic(List<Dictionary<string,string>> ab_config,bool isDownLinkRule = false)
        {
            try
            {
                //得到流量总和：
                if (ab_config != null && ab_config.Count > 0)
                {
                    var goalTraffic = 0;
                    foreach (var rule in ab_config)
                    {
                        var goalTemp = StrToFloat(rule.First().Value,isDownLinkRule) * 100;
                        goalTraffic = (int)Math.Round(goalTemp) + goalTraffic;
                    }

                    var randomRoll = random.Next(0, goalTraffic);
                    var currentTemp = 0;
                    foreach (var rule in ab_config)
                    {
                        var currentGoal = StrToFloat(rule.First().Value,isDownLinkRule) * 100;
                        currentTemp = currentTemp + (int)Math.Round(currentGoal);
                        if (currentTemp > randomRoll)
                        {
                            return rule.First().Key;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return "a";
        }
        /// <summary>
        /// Parses with zh-CN number formatting: '.' is the decimal separator and ',' thousands
        /// separators are allowed, so '1,000.5' gives 1000.5. Null or unparsable input gives 0.
        /// </summary>
        public static float StrToFloat(object FloatString, bool isDownLinkRule = false)
        {
            if (FloatString != null)
            {
                float floatTemp;
                if (float.TryParse(FloatString.ToString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), out floatTemp))
                {
                    return floatTemp;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
    }
}
