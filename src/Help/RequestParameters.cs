/*
 * Holds one value to send; the test back end reads it from the getParam query key.
 */
namespace AutoXSetup.Help
{
    /// <summary>
    /// 请求参数，公开属性由 ApiHelper 拼接为查询字符串
    /// </summary>
    public class RequestParameters<T>
    {
        public T getParam { get; set; }

        public RequestParameters(T param)
        {
            getParam = param;
        }
    }
}
