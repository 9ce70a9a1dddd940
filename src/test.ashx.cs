using System.Text;
using System.Web;

namespace FileConvertServer
{
    /// <summary>
    /// 汇总：URLDecoder.decode( name, "UTF-8" );是解码,
    /// URLEncoder.encode( str, "UTF-8" );是编码
    /// URLEncoder是Java中用来对参数URL进行编码的类。仅用于URL参数的传递。
    /// 编码规律如下：
    /// 空格：+
    /// ASCII数字和字母：不变
    /// 非ASCII字符：%编码
    /// 任何一个字符都可以采用这样的编码方法，但因为ASCII数字和字母不变，为了提高URL的可读性和减少传输量，就让它们保持原样。对于空格的处理，是为了能够区分参数中的空格和作为参数分隔符的空格而出此规定的。
    /// 对于非ASCII字符，应用程序的URLEncoder一般将其编码为UTF-8，然后将其中的每个字节编码为“%ab”的形式，其中ab为字节的值的16进制值。之所以采用UTF-8编码，是为了解决中文等语言的编码问题，其实，这种 编码对于英语等欧洲语言作用不大。但即使是对于欧洲语言，也存在非ASCII字符，比如德语中的元音变音字母。
    /// 请注意，URLEncoder, 一般用于将应用程序的输入性参数编码为URL的参数，而不是对一个标准的完整URL进行整体编码。否则，URL的一些区分功能的特别的字符，比如:  / ? #  等字符都将被编 码。
    /// </summary>
    public class test : System.Web.IHttpHandler
    {
        /// <summary>
        /// Writes the encoded and decoded forms back to back with no separator: "1982%260905" then
        /// "1982&amp;0905".
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // "&" becomes %26 because unescaped it would split query parameters.
            context.Response.Write(HttpUtility.UrlEncode("1982&0905"));//encode取中文  1982%260905
            context.Response.Write(HttpUtility.UrlDecode(HttpUtility.UrlEncode("1982&0905"), Encoding.UTF8));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
