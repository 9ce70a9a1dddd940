// A stand-in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word): Word is a
// host program these machines lack. It holds only what FileConvert calls: it opens a .docx,
// replaces text in its runs, saves it, and exports its paragraphs as lines of a PDF (PDFsharp).
// On a server with Word, the real interop assembly takes its place.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Microsoft.Office.Interop.Word
{
    public enum WdReplace { wdReplaceAll }
    public enum WdExportFormat { wdExportFormatPDF }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint }
    public enum WdExportRange { wdExportAllDocument }
    public enum WdExportItem { wdExportDocumentContent }
    public enum WdExportCreateBookmarks { wdExportCreateWordBookmarks }

    public interface _Application
    {
        Documents Documents { get; }
        Selection Selection { get; }
        void Quit(ref object p1, ref object p2, ref object p3);
    }

    public class Application : _Application
    {
        public Selection Selection { get; } = new Selection();
        public Documents Documents { get; }

        public Application()
        {
            Documents = new Documents(Selection);
        }

        /// <summary>
        /// Both Quit overloads are empty here, while Word's Quit ends the Word application.
        /// </summary>
        public void Quit()
        {
        }

        public void Quit(ref object p1, ref object p2, ref object p3)
        {
        }
    }

    public class Documents
    {
        readonly Selection selection;

        internal Documents(Selection selection)
        {
            this.selection = selection;
        }

        /// <summary>
        /// Ignores every argument but FileName, while Word honours options such as opening
        /// read-only.
        /// </summary>
        public Document Open(ref object FileName, ref object p2, ref object p3, ref object p4, ref object p5, ref object p6, ref object p7, ref object p8,
            ref object p9, ref object p10, ref object p11, ref object p12, ref object p13, ref object p14, ref object p15, ref object p16)
        {
            Document document = new Document((string)FileName);
            selection.Find.document = document;
            return document;
        }
    }

    public class Selection
    {
        public Find Find { get; } = new Find();
    }

    public class Replacement
    {
        public string Text { get; set; }

        public void ClearFormatting()
        {
        }
    }

    public class Find
    {
        internal Document document;

        public string Text { get; set; }
        public Replacement Replacement { get; } = new Replacement();

        public void ClearFormatting()
        {
        }

        /// <summary>
        /// Matches Text only within one w:t run and ignores all arguments but Replace, unlike Word,
        /// which finds text split across runs.
        /// </summary>
        public bool Execute(ref object p1, ref object p2, ref object p3, ref object p4, ref object p5, ref object p6, ref object p7, ref object p8,
            ref object p9, ref object p10, ref object Replace, ref object p12, ref object p13, ref object p14, ref object p15)
        {
            bool found = false;
            foreach (XElement t in document.xml.Descendants(Document.W + "t").Where(t => t.Value.Contains(Text)))
            {
                found = true;
                if (Replace is WdReplace r && r == WdReplace.wdReplaceAll)
                    t.Value = t.Value.Replace(Text, Replacement.Text);
            }
            return found;
        }
    }

    public interface _Document
    {
        void Close(ref object p1, ref object p2, ref object p3);
    }

    public class Document : _Document
    {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal readonly XDocument xml;
        readonly string path;
        bool closed;

        internal Document(string path)
        {
            this.path = path;
            using (ZipArchive zip = ZipFile.OpenRead(path))
            using (Stream s = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException(path + " is no .docx")).Open())
                xml = XDocument.Load(s);
        }

        public void Save()
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                zip.GetEntry("word/document.xml").Delete();
                using (Stream s = zip.CreateEntry("word/document.xml").Open())
                    xml.Save(s, SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// Writes each paragraph's plain text as one Arial line and ignores all arguments but
        /// OutputFileName, while Word renders the document's full layout and formatting.
        /// </summary>
        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool p3, WdExportOptimizeFor p4, WdExportRange p5, int p6, int p7,
            WdExportItem p8, bool p9, bool p10, WdExportCreateBookmarks p11, bool p12, bool p13, bool p14, ref object p15)
        {
            const double margin = 50, lineHeight = 16;
            XFont font = new XFont("Arial", 11);
            PdfDocument pdf = new PdfDocument();
            XGraphics gfx = null;
            double y = 0;
            foreach (XElement p in xml.Descendants(W + "p"))
            {
                if (gfx == null || y > gfx.PageSize.Height - margin)
                {
                    gfx?.Dispose();
                    gfx = XGraphics.FromPdfPage(pdf.AddPage());
                    y = margin;
                }
                gfx.DrawString(string.Concat(p.Descendants(W + "t").Select(t => t.Value)), font, XBrushes.Black, margin, y);
                y += lineHeight;
            }
            gfx?.Dispose();
            pdf.Save(OutputFileName);
        }

        public void Close(ref object p1, ref object p2, ref object p3)
        {
            if (closed)
                throw new InvalidOperationException(path + " is closed already");
            closed = true;
        }
    }
}
