/*
 * A small GET client. Each instance holds its own HttpClient and a base URL. BuildRequestUrl joins
 * the base URL and endpoint, trimming slashes, and turns every public property of the parameters
 * object into an escaped query pair. For example, new { id = 5, q = "a b" } becomes
 * "?id=5&q=a%20b", and null values become empty. GetApiResponseAsync returns the response body or
 * throws HttpRequestException, and RetryHttpGetAsync repeats it with a fixed pause.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using AutoXSetup.Common;
using AutoXSetup.Help;
using System.Web.Script.Serialization;

namespace AutoXSetup.Help
{
    public class ApiHelper
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        // 构造函数接收基础URL
        public ApiHelper(string baseUrl)
        {
            // Each ApiHelper gets a new HttpClient, so helpers created per call do not share
            // connections.
            _httpClient = new HttpClient();
            _baseUrl = baseUrl;
        }

       /// <summary>
       /// Throws HttpRequestException on a non-success status, a network error or a timeout. The
       /// rethrow keeps only the message, not the inner exception.
       /// </summary>
       public async Task<string> GetApiResponseAsync(string endpoint, object parameters)
        {
            // 1. 构建请求URL（基础URL + 端点 + 参数）
            string url = BuildRequestUrl(endpoint, parameters);

            // The HttpRequestException thrown for a non-success status is caught by this same
            // filter and wrapped again, giving a message like "HTTP请求异常: 请求失败: NotFound".
            // Exceptions of other types, and any thrown while building the URL before the try,
            // pass through unchanged.
            try
            {
                // 2. 发送GET请求
                using (HttpResponseMessage response = await _httpClient.GetAsync(url))
                {
                    // 3. 处理响应
                    if (response.IsSuccessStatusCode)
                    {
                        // 返回响应内容（字符串，需根据接口返回格式处理，如JSON/XML）
                        return await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        // 非成功状态码处理（如404、500）
                        throw new HttpRequestException($"请求失败: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // 异常处理（网络错误、超时等）
                throw new HttpRequestException("HTTP请求异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 重试机制。
        /// </summary>
        /// <param name="endpoint">要发起请求的API端点。</param>
        /// <param name="retryCount">最大重试次数。</param>
        public async Task<string> RetryHttpGetAsync(string endpoint, object parameters, int retryCount)
        {
            // retryCount is the total number of attempts. With 3, up to three requests are made,
            // and a 2-second wait follows every failure, including the last, before the final
            // throw. A value of 0 or less throws without sending anything. Only
            // HttpRequestException is retried, and anything else propagates at once.
            int currentRetry = 0;
            while (currentRetry < retryCount)
            {
                try
                {
                    return await GetApiResponseAsync(endpoint, parameters);
                }
                catch (HttpRequestException)
                {
                    currentRetry++;
                    Console.WriteLine($"请求失败，重试次数：{currentRetry}");
                    await Task.Delay(2000); // 等待2秒后重试
                }
            }
            throw new HttpRequestException($"达到最大重试次数({retryCount})，仍然无法成功获取响应。");
        }

        // 构建包含查询参数的URL
        private string BuildRequestUrl(string endpoint, object parameters)
        {
            // 示例：将参数（如getParam）拼接为查询字符串（query string）
            // 例如：baseUrl/api/endpoint?getParam=value1&anotherParam=value2
            var queryParams = string.Join("&", parameters.GetType()
                .GetProperties()
                .Select(prop => $"{prop.Name}={Uri.EscapeDataString(prop.GetValue(parameters)?.ToString() ?? "")}"));

            // 格式化URL：基础URL + 端点（确保端点无重复斜杠） + 参数
            return $"{_baseUrl.TrimEnd('/')}/{endpoint.Trim('/')}?{queryParams}";
        }
    }
}
