using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    // The selection center's captured rows (written from their uses in SelectionCenterWorkspace).
    internal sealed class SelectionCaptureItem
    {
        public string Id { get; set; }
        public string RawId { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Product { get; set; }
        public string Price { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
        public string MediaUrl { get; set; }
        public string Href { get; set; }
        public string Quality { get; set; }
        public Dictionary<string, string> Metrics { get; set; }

        public SelectionCaptureItem()
        {
            Metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class SelectionCaptureSnapshot
    {
        public string Url { get; set; }
        public string PageTitle { get; set; }
        public List<SelectionCaptureItem> Items { get; set; }
        public int ProductCount { get; set; }
        public int CreatorCount { get; set; }
        public int VideoCount { get; set; }

        public SelectionCaptureSnapshot()
        {
            Items = new List<SelectionCaptureItem>();
        }
    }

    internal sealed class SelectionPageReadResult
    {
        public SelectionCaptureSnapshot Snapshot { get; set; }
        public string PageSignature { get; set; }
    }

    internal sealed class SelectionNextPageResult
    {
        public bool Clicked { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>The state kept while the alliance page asks for its security component.</summary>
    internal sealed class AllianceSecurityRecovery
    {
        public string Token;
        public CoreWebView2 Core;
        public long Generation;
        public string Identity;
        public string Fingerprint;
        public string Context;
        public SelectionCaptureItem Item;
    }

    internal sealed class AllianceSecurityException : InvalidOperationException
    {
        public AllianceSecurityException(string message) : base(message) { }
    }

    /// <summary>Writes "我的选品" rows to an .xlsx workbook (one sheet, inline strings).</summary>
    internal static class SelectionExcelExporter
    {
        private static readonly string[] Headers = { "类型", "平台", "标题", "商品", "作者", "价格", "佣金率", "描述", "追踪", "链接", "图片", "视频", "保存时间" };

        internal static void Export(string path, IList<SelectionLibraryItem> items)
        {
            List<string[]> rows = new List<string[]> { Headers };
            foreach (SelectionLibraryItem item in items ?? new SelectionLibraryItem[0])
            {
                rows.Add(new[] { item.DisplayKind, item.Platform, item.Title, item.Product, item.Author, item.Price, item.CommissionDisplay, item.Description, item.TrackingDisplay, item.Href, item.Image, item.MediaUrl, item.SavedAtDisplay });
            }
            StringBuilder sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                sheet.Append("<row r=\"").Append(r + 1).Append("\">");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    sheet.Append("<c r=\"").Append(ColumnName(c)).Append(r + 1).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                        .Append(SecurityElement.Escape(rows[r][c] ?? string.Empty)).Append("</t></is></c>");
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Create))
            {
                Write(archive, "[Content_Types].xml", header + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Write(archive, "_rels/.rels", header + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + relations + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Write(archive, "xl/workbook.xml", header + "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + relations + "\"><sheets><sheet name=\"我的选品\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Write(archive, "xl/_rels/workbook.xml.rels", header + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + relations + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Write(archive, "xl/worksheets/sheet1.xml", sheet.ToString());
            }
        }

        private static void Write(ZipArchive archive, string name, string xml)
        {
            using (Stream stream = archive.CreateEntry(name).Open())
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(xml);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string ColumnName(int index)
        {
            string name = string.Empty;
            for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }
    }
}
