/*
 * Fetches the download record for a package name from the "pull/record/getDownloadUrl" endpoint
 * under SetupInfo.Current.ApiUrl and deserializes the JSON into DownloaDataModel.
 */
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AutoXSetup.Help
{
    public class DowloadHelp
    {
        static async Task<string> GetDowloadJson(string exeName)
        {
            // 创建请求对象,并设置参数
            RequestParameters<string> request = new RequestParameters<string>(exeName);
            string baseUrl = Common.SetupInfo.Current.ApiUrl;
            string endpoint = "pull/record/getDownloadUrl";
            ApiHelper apiHelper = new ApiHelper(baseUrl);
            return await apiHelper.GetApiResponseAsync(endpoint, request);
        }

        public static DownloaDataModel GetDowloadData(string packageName)
        {
            // Blocks the caller until the request finishes. Running the async work on a pool
            // thread keeps .Result from waiting on the caller's synchronization context. A failure
            // surfaces as an AggregateException wrapping the HttpRequestException.
            return Task.Run(async () =>
            {
                string json = await GetDowloadJson(packageName);
                return new JavaScriptSerializer().Deserialize<DownloaDataModel>(json);
            }).Result;
        }
    }

    public class DownloaDataModel
    {
        public bool Succ { get; set; }
        public int StatusCode { get; set; }
        public string Msg { get; set; }
        public string Data { get; set; }
        public long Time { get; set; }
    }
} 
