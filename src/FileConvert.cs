/*
 * Fills ${key} placeholders in a list of Word files from a JSON map, exports each file to a PDF in
 * attachment\temp_pdf, merges those PDFs into pdf\<contract number>.pdf and writes a watermarked
 * copy beside the merged file. The constructor prunes files older than five days from both folders
 * and creates the folders. Convert drives Word through COM, quits it, and then calls mergePdf and
 * PdfAddWatermark in that order; the merge reads the pdfFileList that the export loop filled.
 * Failures in the Word stage come back as a returned "ex1:" or "ex2:" string rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using MsWord = Microsoft.Office.Interop.Word;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;
using System.Globalization;


namespace FileConvertServer
{
    //合同使用方法 FileConvert convert = new FileConvert(fileList, parm); convert.Convert();
    public class FileConvert
    {
        /// <summary>
        /// Input Word paths in processing order; document.Save overwrites each file in place after
        /// its placeholders are replaced.
        /// </summary>
        List<string> wordFileList;
        /// <summary>
        /// Temp PDFs are added in the same order as wordFileList, so the merged pages follow the
        /// input order.
        /// </summary>
        List<string> pdfFileList;

        /// <summary>
        /// This is evaluated when the object is built, so construction needs a live
        /// HttpContext.Current.
        /// </summary>
        string rootPath = HttpContext.Current.Server.MapPath("~/attachment");
        string temp_pdfPath = "";
        string pdfPath = "";
        string parm = null;
        string number = "";

        /// <summary>
        /// Registers PdfSharp's fallback font resolver once per process, before the first instance
        /// is built; the XFont created in PdfAddWatermark relies on font resolution.
        /// </summary>
        static FileConvert() => GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
        /// <summary>
        /// wordToPdf接口
        /// </summary>
        /// <param name="_fileList">需要转换的word文件完整路径list</param>
        /// <param name="_parm">占位符替换参数（JSON）</param>
        public FileConvert(List<string> _fileList,
            string _parm)
        {
            pdfFileList = new List<string>();

            wordFileList = _fileList;

            parm = _parm;
            temp_pdfPath = rootPath + "\\temp_pdf\\";
            // Pruning runs before CreateDirectory; DeleteOldFiles returns silently when the folder
            // does not exist yet.
            DeleteOldFiles(temp_pdfPath, 5);
            System.IO.Directory.CreateDirectory(temp_pdfPath);
            pdfPath = rootPath + "\\pdf\\";
            DeleteOldFiles(pdfPath, 5);
            System.IO.Directory.CreateDirectory(pdfPath);
        }
        //合同转换
        public string Convert()
        {
            MsWord.Application word = new MsWord.Application();
            MsWord.Document document = null;
            object missing = Type.Missing;

            try
            {
                Dictionary<string, string> d = JsonConvert.DeserializeObject<Dictionary<string, string>>(parm);

                Logtest("parm:" + parm);
                // The JSON must contain this key, or the indexer throws KeyNotFoundException,
                // which is caught below and returned as an ex2 result.
                number = HttpUtility.UrlDecode(d["合同编码"], Encoding.UTF8);
                // The value becomes a file name under pdfPath, so any directory part is refused;
                // for example, ..\x reduces to x under GetFileName and fails the comparison.
                if (Path.GetFileName(number) != number)
                    throw new ArgumentException("合同编码不能包含路径:" + number);
                Logtest("1111111");
                for (int i = 0; i < wordFileList.Count; i++)
                {
                    object wordFile = wordFileList[i];
                    document = word.Documents.Open(ref wordFile, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    if (document == null)
                    {
                        word.Quit(ref missing, ref missing, ref missing);
                        Logtest("open word failed");
                        return "open word failed";
                    }
                    Logtest("2222222222");
                    if (word == null)
                        return "打开Word文件失败!请确保服务器已安装WORD应用程序!";

                    #region 占位符替换
                    //正式使用
                    Logtest("8888888");

                    object oReplace = MsWord.WdReplace.wdReplaceAll;
                    // Every map entry, including the contract number, is applied to each document:
                    // Find.Text becomes ${key} and all matches are replaced with the URL-decoded
                    // value, so {"name":"A%20B"} turns ${name} into A B.
                    foreach (KeyValuePair<string, string> kv in d)
                    {
                        Logtest("999998");
                        if (word.Selection==null)
                        Logtest("ccccc1");
                        if (word.Selection.Find == null)
                            Logtest("ccccc2");
                        if (word.Selection.Find.Replacement == null)
                            Logtest("ccccc3");
                        word.Selection.Find.Replacement.ClearFormatting();
                        Logtest("9999981");
                        word.Selection.Find.ClearFormatting();
                        Logtest("9999982");
                        if (kv.Key!=null)
                        word.Selection.Find.Text = "${" + kv.Key + "}";
                        Logtest("1000000");
                        word.Selection.Find.Replacement.Text =HttpUtility.UrlDecode(kv.Value, Encoding.UTF8);
                        Logtest("333333333");
                        word.Selection.Find.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref oReplace, ref missing, ref missing, ref missing, ref missing);
                        Logtest("44444444");

                    }
                    #endregion
                    // Saves the replacements back into the source Word file before exporting.
                    document.Save();
                    Logtest("55555555");
                    //生成file
                    string fileName = temp_pdfPath + "\\temp_" + i.ToString()+DateTime.Now.Ticks.ToString() + ".pdf";
                    Logtest("7777777");
                    document.ExportAsFixedFormat(fileName, MsWord.WdExportFormat.wdExportFormatPDF, false, MsWord.WdExportOptimizeFor.wdExportOptimizeForPrint, MsWord.WdExportRange.wdExportAllDocument, 0, 0, MsWord.WdExportItem.wdExportDocumentContent, true, true, MsWord.WdExportCreateBookmarks.wdExportCreateWordBookmarks, true, true, false, ref missing);
                    Logtest("66666666");
                    // The document is closed and cleared on each pass, so the catch below only
                    // closes a document that is still open.
                    pdfFileList.Add(fileName);
                    ((MsWord._Document)document).Close(ref missing, ref missing, ref missing);
                    document = null;
                }
            }
            catch (System.Threading.ThreadAbortException e1)
            {
                if (word != null)
                    word.Quit();
                Logtest("ex1:" + e1.Message);
                return "ex1:" + e1.Message;
            }
            catch (Exception e2)
            {
                if (document != null)
                {
                    Logtest("ex2:" + e2.Message);
                    ((MsWord._Document)document).Close(ref missing, ref missing, ref missing);
                }
                if (word != null)
                    word.Quit();
                Logtest("ex2:" + e2.Message);
                if (e2.InnerException != null)
                    Logtest("ex2:" + e2.InnerException.Message);
                return "ex2:" + e2.Message;
            }
            // Word is released before the PDF steps, and those steps run only after every file has
            // been exported.
            if (word != null)
                ((MsWord._Application)word).Quit(ref missing, ref missing, ref missing);
            string pfile = mergePdf(number);

            PdfAddWatermark(pfile);
            // Relative URL of the plain merged file; the watermark_ copy sits in the same folder
            // and is what Download serves unless view is true.
            return "attachment" + "/pdf/" + pfile;
        }

        /**
         * 合并文件
         */
        private string mergePdf(string number)
        {
            // Imports every page of each temp PDF in list order into one document, then replaces
            // any existing <number>.pdf in pdfPath. The temp PDFs are left in place and later aged
            // out by DeleteOldFiles.
            PdfDocument outputDocument = new PdfDocument();

            Logtest(RegionInfo.CurrentRegion.Name);
            Logtest(RegionInfo.CurrentRegion.IsMetric.ToString());

            outputDocument.PageLayout = PdfPageLayout.OneColumn;//单列连续阅读

            for (int fileNo = 0; fileNo < pdfFileList.Count; fileNo++)
            {
                // Import mode is needed so these pages can be added to another PdfDocument.
                PdfDocument inputDocument = PdfReader.Open(pdfFileList[fileNo], PdfDocumentOpenMode.Import);
                for (int pageNo = 0; pageNo < inputDocument.PageCount; pageNo++)
                {

                    //添加页
                    outputDocument.AddPage(inputDocument.Pages[pageNo]);

                }
            }
            string fileName = number + ".pdf";
            if (File.Exists(pdfPath + "\\" + fileName))
            {
                File.Delete(pdfPath + "\\" + fileName);
            }
            outputDocument.Save(pdfPath + "\\" + fileName);
            outputDocument.Close();
            return fileName;


        }

        public void PdfAddWatermark(string pdfName)
        {
            // Works on a copy: fileIn stays unmarked, while fileOut, with any previous copy
            // deleted first, receives the watermark on every page.
            string fileIn = pdfPath + "\\" + pdfName;
            string fileOut = pdfPath + "\\" + "watermark_" + pdfName;
            //先删除副本文件
            if (File.Exists(fileOut))
            {
                File.Delete(fileOut);
            }

            File.Copy(fileIn, fileOut);
            PdfDocument document = null;
            string text = "TELVIMEX CIB CONTRACT";    //PDF水印文字
            int emSize = 48;                      //PDF水印文字大小
            string fontName = "Imago";            //PDF水印文字字体
            //颜色        
            XColor xc = XColor.FromArgb(140, 211, 211, 211);
            XFont font = new XFont(fontName, emSize, XFontStyleEx.Bold);
            // Clears any read-only flag the copy keeps from the source, so the file can be opened
            // and overwritten by Save.
            File.SetAttributes(fileOut, File.GetAttributes(fileOut) & ~FileAttributes.ReadOnly);
            document = PdfReader.Open(fileOut);
            if (document.Version < 14)
            {
                document.Version = 14;//这个取值需要这样，否则OpenSoffice打开显示空白PDF
            }
            for (int i = 0; i < document.Pages.Count; i++)
            {
                PdfPage page = document.Pages[i];

                XGraphics gfx = XGraphics.FromPdfPage(page);
                // Translating to (w/2, h/4), rotating and translating back pivots the rotation
                // about that point. The angle is atan(h/w)·90/π; for a 595×842 pt A4 page,
                // atan(1.415)=0.956 rad gives a rotation of about -27.4.
                gfx.TranslateTransform(page.Width / 2, page.Height / 4);
                //旋转 
                gfx.RotateTransform(-Math.Atan(page.Height / page.Width) * 90 / Math.PI);
                //反向平移 
                gfx.TranslateTransform(-page.Width / 2, -page.Height / 4);

                XSize size = gfx.MeasureString(text, font);

                XBrush brush = new XSolidBrush(xc);
                XStringFormat format = new XStringFormat();
                format.Alignment = XStringAlignment.Near;
                format.LineAlignment = XLineAlignment.Near;

                // x centers the text width across the page, and y centers the text height within
                // the top half; for example, page height 842 and text height 60 give y =
                // (421-60)/2 = 180.5.
                double x = (page.Width - size.Width) / 2;
                double y = (page.Height / 2 - size.Height) / 2;
                //PDF文件添加水印

                //先偏移，再旋转
                gfx.DrawString(text, font, brush,
                    new XPoint(x, y), format);

                //再来一个
                gfx.DrawString(text, font, brush,
                    new XPoint(-180, y * 2 + page.Height / 4), format);
            }
            document.Save(fileOut);
        }

        //删除dir以下days天前创建的文件
        public static void DeleteOldFiles(string dir, int days)
        {
            try
            {
                // A missing folder or days below 1 means nothing is removed; only files are
                // considered, and subfolders are left alone.
                if (!Directory.Exists(dir) || days < 1) return;
                var files = Directory.GetFileSystemEntries(dir).Where(f => File.Exists(f));
                DateTime now = DateTime.Now;
                foreach (string f in files)
                {
                    DateTime dt = File.GetCreationTime(f);
                    TimeSpan d = now - dt;
                    // Age is measured by creation time and must be strictly greater: with days 5,
                    // a file 5.5 days old is deleted and one exactly 5 days old stays. Any
                    // exception ends the loop silently, so the remaining files wait for the next
                    // call.
                    if (d.TotalDays > days) File.Delete(f);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Appends one line to operalog.txt in the application base folder and swallows every
        /// exception, so logging cannot break a conversion.
        /// </summary>
        public static void Logtest(string logstring)
        {
            try
            {

                // 定义日志文件路径
                string logpath = AppDomain.CurrentDomain.BaseDirectory + "operalog.txt";

                // 检测日志文件是否存在，不存在的话则创建一个文件
                if (!File.Exists(logpath))
                {
                    FileStream fs = File.Create(logpath);
                    fs.Close();
                    fs.Dispose();
                }
                // 使用StreamWriter放那个，向文件末尾追加记录 
                using (StreamWriter sw = new StreamWriter(logpath, true))
                {
                    sw.WriteLine(logstring);//写入参数logstring表示的文本串
                }
                long fileSize = 0;
                using (FileStream fStream = File.OpenRead(logpath))
                {
                    fileSize = fStream.Length;
                }
                // The size is checked after writing: once the file passes 2 MB (2,097,152 bytes)
                // it is deleted outright, and the next call starts a new empty log.
                if (fileSize > 1024 * 1024 * 2)
                {
                    File.Delete(logpath);
                }
            }
            catch
            {
            }
        }

    }
}
