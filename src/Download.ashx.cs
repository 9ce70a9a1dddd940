/*
 * Serves a converted PDF from attachment\pdf for inline viewing. The query string gives a UTF-8
 * URL-decoded name and a view flag: view "true" serves the plain merged file, while false or an
 * absent flag serves the watermark_ copy that FileConvert.PdfAddWatermark writes beside it. The
 * resolved path must stay inside the pdf folder and exist; otherwise a plain-text not-found
 * message ends the response. The file is then read whole into memory and sent as application/pdf.
 */
using System.IO;
using System;
using System.Text;
using Newtonsoft.Json;
using System.Web;
using MsWord = Microsoft.Office.Interop.Word;

namespace FileConvertServer
{
    public class download : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            string rootPath = HttpContext.Current.Server.MapPath("~/attachment");//服务器附件路径
           string  name = HttpUtility.UrlDecode(context.Request.QueryString["name"], Encoding.UTF8);
            string view = context.Request.QueryString["view"];
            string filePath;
            // Convert.ToBoolean accepts only "true" or "false" in any letter case; any other
            // non-empty value throws FormatException.
            if (!string.IsNullOrEmpty(view)&&Convert.ToBoolean(view))
            {
                filePath = rootPath + "\\pdf\\" + name;
            }
            else
            {
                filePath = rootPath + "\\pdf\\watermark_" + name;
            }
            
            // The folder is normalized to end in exactly one separator, so the prefix test below
            // cannot match a sibling folder such as pdf2; for example, C:\site\attachment gives
            // C:\site\attachment\pdf\.
            string pdfDir = Path.GetFullPath(Path.Combine(rootPath, "pdf")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(filePath);
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths, and that case is reported as not found.
                fullPath = null;
            }
            // A name such as ..\x.pdf resolves outside pdfDir and is rejected here.
            if (fullPath != null && fullPath.StartsWith(pdfDir, StringComparison.OrdinalIgnoreCase))
            {
                filePath = fullPath;
            }
            else
            {
                filePath = null;
            }

            if (filePath == null || !File.Exists(filePath))
            {
                context.Response.Write("文件未找到，请重试");
                context.Response.End();
                return;
            }

            //以字符流的形式下载文件
            FileStream fs = new FileStream(filePath, FileMode.Open);
            byte[] bytes = new byte[(int)fs.Length];
            fs.Position = 0;
            fs.Read(bytes, 0, (int)fs.Length);
            //HttpUtility.UrlEncode(name, Encoding.UTF8)业务系统输入中文报错，encode后再传
            context.Response.Clear();
            context.Response.AddHeader("Content-Length", fs.Length.ToString());
            context.Response.ContentType = "application/pdf";
            context.Response.AddHeader("Content-Disposition", "inline;FileName=" + HttpUtility.UrlEncode(name, System.Text.Encoding.UTF8));

            fs.Close();
            context.Response.BinaryWrite(bytes);
            context.Response.OutputStream.Flush();
            context.Response.OutputStream.Close();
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
