/*
 * Reads a JSON array of file paths from the fileList request field and a parm string, hands both
 * to FileConvert, and writes its Convert() result back as plain text; IsReusable is false, so
 * instances are not reused across requests.
 */
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace FileConvertServer
{
    public class convert : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            List<string> fileList = JsonConvert.DeserializeObject<List<string>>(context.Request["fileList"]);//word文件完整路径，按合并顺序
            string parm = context.Request["parm"];//占位符替换参数（JSON）
            FileConvert convert = new FileConvert(fileList, parm);
            context.Response.ContentType = "text/plain";
            context.Response.Write(convert.Convert());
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
