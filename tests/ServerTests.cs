/*
 * Integration tests that start the site through start.sh, wait until test.ashx answers, and then
 * call Convert.ashx and Download.ashx over HTTP. The Server fixture is shared through
 * IClassFixture, so the site starts once for the whole class and is killed when the class
 * finishes. Tests build minimal .docx files, post their paths with JSON placeholder values to
 * Convert.ashx, and read the resulting PDFs back through Download.ashx with PdfPig.
 */
using System.Diagnostics;
using System.IO.Compression;
using UglyToad.PdfPig;
using Xunit;

namespace FileConvertServer.Tests
{
    // Starts the site as start.sh serves it (nginx + fastcgi-mono-server4) and ends it after the tests.
    public class Server : IDisposable
    {
        /// <summary>
        /// Four directory levels above the test output directory, taken as the folder holding
        /// start.sh and src.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public static readonly string Attachment = Path.Combine(Root, "src/attachment");
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        /// <summary>
        /// Starts as the field initializer runs, before the constructor body begins polling.
        /// </summary>
        readonly Process process = Process.Start(new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root });

        public Server()
        {
            // Polls once a second for up to 300 tries, about five minutes, and stops early if
            // start.sh exits; the Sleep sits in the increment, so it runs only after a failed try.
            for (int i = 0; i < 300 && !process.HasExited; i++, Thread.Sleep(1000))
            {
                // A refused connection surfaces as AggregateException from .Result and counts as
                // not ready, as does a non-success status.
                try { if (Http.GetAsync("test.ashx").Result.IsSuccessStatusCode) return; }
                catch (AggregateException) { }
            }
            throw new Exception("start.sh did not serve the site");
        }

        /// <summary>
        /// Kill(true) also ends the processes still in start.sh's process tree.
        /// </summary>
        public void Dispose() => process.Kill(true);
    }

    public class ServerTests : IClassFixture<Server>
    {
        readonly HttpClient http;
        readonly string pdfDir = Path.Combine(Server.Attachment, "pdf");

        public ServerTests(Server server)
        {
            http = server.Http;
            // Created up front because the download and cleanup tests write files straight into
            // it.
            Directory.CreateDirectory(pdfDir);
        }

        string Get(string url) => http.GetStringAsync(url).Result;

        string ConvertFiles(string fileList, string parm) =>
            http.PostAsync("Convert.ashx", new FormUrlEncodedContent(new Dictionary<string, string> { ["fileList"] = fileList, ["parm"] = parm }))
                .Result.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Each paragraph becomes one w:p with a single run, so a placeholder sits whole inside one
        /// w:t; text is inserted unescaped, so callers must avoid XML special characters.
        /// </summary>
        static string Docx(string dir, string name, params string[] paragraphs)
        {
            string path = Path.Combine(dir, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t xml:space=\"preserve\">" + p + "</w:t></w:r></w:p>")) + "</w:body></w:document>");
            return path;
        }

        string PdfText(string url)
        {
            using PdfDocument pdf = PdfDocument.Open(http.GetByteArrayAsync(url).Result);
            // Pages are joined with newlines; callers matching across pages strip them.
            return string.Join("\n", pdf.GetPages().Select(p => p.Text));
        }

        [Fact]
        public void TestPageAnswersEncodedAndDecodedText()
        {
            // The same text comes back URL-encoded and then decoded; %26 is the encoded &.
            Assert.Equal("1982%2609051982&0905", Get("test.ashx"));
        }

        [Fact]
        public void ConvertMergesFilledContractsAndDownloadServesThem()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string a = Docx(dir, "a.docx", "Contract ${合同编码}", "Party A: ${甲方}");
            string b = Docx(dir, "b.docx", "Annex for ${甲方}", "End of ${合同编码}");

            // The form body is encoded again, so the server receives "ACME+%26+Sons" literally;
            // the assertions expect "ACME & Sons", so + and %26 are decoded before filling.
            string answer = ConvertFiles($"[\"{a}\",\"{b}\"]", "{\"合同编码\":\"HT-001\",\"甲方\":\"ACME+%26+Sons\"}");

            // The answer is the relative PDF path, named after the 合同编码 value.
            Assert.Equal("attachment/pdf/HT-001.pdf", answer);
            // With view=true the merged PDF itself is served, with a's paragraphs before b's, in
            // list order.
            Assert.Matches("Contract HT-001.*Party A: ACME & Sons.*Annex for ACME & Sons.*End of HT-001", PdfText("Download.ashx?name=HT-001.pdf&view=true").Replace("\n", ""));
            // Without view the watermarked copy is served, and its text includes this mark.
            Assert.Contains("TELVIMEX CIB CONTRACT", PdfText("Download.ashx?name=HT-001.pdf"));
            // Filled values are saved back into the source .docx, so b's XML holds the replaced
            // text with & escaped.
            using (ZipArchive zip = ZipFile.OpenRead(b))
                Assert.Contains("Annex for ACME &amp; Sons", new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd());
        }

        [Fact]
        public void ConvertFailuresAnswerEx2()
        {
            string a = Docx(Directory.CreateTempSubdirectory().FullName, "a.docx", "Contract ${合同编码}");

            Assert.StartsWith("ex2:", ConvertFiles("[]", "{\"甲方\":\"ACME\"}"));
            // One missing file fails the whole call even though a exists.
            Assert.StartsWith("ex2:", ConvertFiles($"[\"{a}\",\"/no/such/contract.docx\"]", "{\"合同编码\":\"HT-003\"}"));
            // A code containing ../ must fail and must not write a PDF one folder up.
            Assert.StartsWith("ex2:", ConvertFiles($"[\"{a}\"]", "{\"合同编码\":\"../HT-004\"}"));
            Assert.False(File.Exists(Path.Combine(Server.Attachment, "HT-004.pdf")));
        }

        [Fact]
        public void ConvertDeletesFilesOlderThanFiveDays()
        {
            string old = Path.Combine(pdfDir, "old.pdf"), recent = Path.Combine(pdfDir, "recent.pdf");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-6));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-1));

            // Cleanup runs even when the conversion fails: six days old is deleted, one day old is
            // kept.
            Assert.StartsWith("ex2:", ConvertFiles("[\"/no/such/contract.docx\"]", "{\"合同编码\":\"HT-002\"}"));

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public async Task DownloadServesWatermarkedCopyOrOriginal()
        {
            // view=true picks the original; without it the watermark_ copy is sent inline.
            File.WriteAllText(Path.Combine(pdfDir, "X.pdf"), "original");
            File.WriteAllText(Path.Combine(pdfDir, "watermark_X.pdf"), "watermarked");

            HttpResponseMessage copy = await http.GetAsync("Download.ashx?name=X.pdf");

            Assert.Equal("watermarked", await copy.Content.ReadAsStringAsync());
            Assert.Equal("application/pdf", copy.Content.Headers.ContentType.MediaType);
            Assert.Equal("inline;FileName=X.pdf", copy.Content.Headers.NonValidated["Content-Disposition"].ToString());
            Assert.Equal("original", Get("Download.ashx?name=X.pdf&view=true"));
        }

        [Theory]
        [InlineData("unknown.pdf")]
        [InlineData("../x.pdf")]
        public void DownloadOfMissingOrOutsideFileAnswersNotFound(string name)
        {
            // x.pdf lies one level above the pdf folder, so "../x.pdf" would reach it if names
            // could leave that folder.
            File.WriteAllText(Path.Combine(Server.Attachment, "x.pdf"), "outside");

            Assert.Equal("文件未找到，请重试", Get("Download.ashx?view=true&name=" + Uri.EscapeDataString(name)));
        }
    }
}
