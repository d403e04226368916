/*
 * Talks to the back end in three ways. SetTokenOrSign copies the account values from
 * SetupInfo.Current.config_dic into its config fields. SendEventToWM posts an event as JSON, using
 * the domain, token and sign from those fields, so they must be set before any post.
 * GetSEMInfoGoogleAds asks the record service for ad attribution by installer file name and turns
 * any failure into null.
 */
using AutoXSetup.Common;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace AutoXSetup.Help
{
    /// <summary>
    /// 与后台服务通讯：账号信息、事件上报、广告归因查询
    /// </summary>
    public static class PostClient
    {
        #region 账号
        /// <summary>
        /// 将账号文件中的 sign、secret、token、domain 写入 SetupInfo，缺少的键为 ""
        /// </summary>
        public static void SetTokenOrSign()
        {
            var dic = SetupInfo.Current.config_dic;
            SetupInfo.Current.config_sign = GetConfigValue(dic, "sign");
            SetupInfo.Current.config_secret = GetConfigValue(dic, "secret");
            SetupInfo.Current.config_token = GetConfigValue(dic, "token");
            SetupInfo.Current.config_domain = GetConfigValue(dic, "domain");
        }

        private static string GetConfigValue(Dictionary<string, object> dic, string key)
        {
            // A null dictionary, a missing key or a null value all give "", so none of the four
            // fields ends up null; any other value is stored as its ToString text.
            return dic != null && dic.TryGetValue(key, out var value) && value != null ? value.ToString() : "";
        }
        #endregion

        #region 事件上报
        /// <summary>
        /// POST {config_domain}/event，失败时抛出异常，由调用方处理
        /// </summary>
        public static void SendEventToWM(Dictionary<string, object> data)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.config_domain.TrimEnd('/') + "/event");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["token"] = SetupInfo.Current.config_token;
            request.Headers["sign"] = SetupInfo.Current.config_sign;
            // The length is the UTF-8 byte count, not the character count, so non-ASCII text such
            // as Chinese state names is measured correctly.
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // The response is only opened and disposed. GetResponse throws a WebException for an
            // error status, and that is how a failed post reaches the caller.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
            }
        }

        /// <summary>
        /// 自建 CDN 下载诊断上报
        /// </summary>
        public static void SendCalrefenClineDown(string status, string fionMsg)
        {
            var eventParams = new Dictionary<string, object>();
            // The keys are sent exactly as spelled here; the tests read them back under "ep" in
            // the logged event.
            eventParams.Add("statue", status);
            eventParams.Add("fionMsg", fionMsg);
            SendEventToWM(AnalysisData.GetAnalysisData("calrefen_download", eventParams));
        }
        #endregion

        #region 广告归因
        /// <summary>
        /// 按安装包文件名查询广告归因信息，任何失败返回 null
        /// </summary>
        public static Dictionary<string, object> GetSEMInfoGoogleAds(string exeName, int retryCount)
        {
            try
            {
                // Result blocks until every retry is done. Exhausted retries arrive as an
                // AggregateException and are caught below, as is JSON that cannot be parsed.
                string json = new ApiHelper(SetupInfo.Current.ApiUrl).RetryHttpGetAsync("pull/record/getSemInfo", new RequestParameters<string>(exeName), retryCount).Result;
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
