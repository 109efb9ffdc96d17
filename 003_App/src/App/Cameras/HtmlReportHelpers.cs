using System.Net;
using System.Text;
using Localization;

namespace App.Cameras;

/// <summary>
/// Kiểu trình bày và hàm mã hóa cho biên bản HTML.
/// </summary>
internal static class HtmlReportHelpers
{
    private const string Style = """
      :root{--ink:#1d1d1f;--muted:#6b6b70;--line:#d9d4ce;--head:#f4ece4;--brand:#c8102e;--pass:#e3f4e8;--fail:#fde3e3}
      *{box-sizing:border-box}
      body{margin:0;padding:16px;background:#fff;color:var(--ink);font:13px/1.45 "Be Vietnam Pro","Segoe UI",Arial,sans-serif}
      .page{max-width:1400px;margin:0 auto 32px}
      header{display:flex;align-items:center;gap:14px;margin-bottom:12px}
      header .logo{height:48px;width:auto;max-width:160px;object-fit:contain}
      h1{margin:0;font-size:20px;color:var(--brand)}
      h2{margin:0 0 4px;font-size:13px;color:var(--brand);text-transform:uppercase}
      .parties{display:flex;flex-wrap:wrap;gap:12px 32px;margin-bottom:8px}
      .party{flex:1 1 320px}
      dl.facts{display:grid;grid-template-columns:max-content 1fr;gap:2px 14px;margin:0 0 12px}
      dt{font-weight:600}
      dd{margin:0}
      .muted{color:var(--muted)}
      table{width:100%;border-collapse:collapse;margin:8px 0 12px}
      th,td{border:1px solid var(--line);padding:4px 6px;vertical-align:middle;text-align:left;overflow-wrap:break-word}
      col.no{width:42px}
      th:first-child,td:first-child{white-space:nowrap;text-align:center}
      th{background:var(--head);font-weight:600}
      thead{display:table-header-group}
      tr{break-inside:avoid;page-break-inside:avoid}
      td.pic,th.pic,col.pic{width:210px;text-align:center}
      td.pic img{width:200px;height:auto;display:block;margin:auto}
      td.pass{background:var(--pass)}
      td.fail{background:var(--fail)}
      .date{text-align:right;font-style:italic;margin:18px 0 6px}
      .signatures{display:flex;justify-content:space-around;text-align:center;min-height:130px}
      @media (max-width:700px){body{padding:8px}.channels{display:block;overflow-x:auto}}
      @page{size:A4 landscape;margin:10mm}
      @media print{body{padding:0;font-size:10.5px}.page{max-width:none;margin:0;break-after:page;page-break-after:always}td.pic img{width:170px}td.pic,th.pic{width:178px}
        td.pass,td.fail,th{-webkit-print-color-adjust:exact;print-color-adjust:exact}}
      """;

    /// <summary>
    /// Checks only the first two signature bytes; arrays of three bytes or fewer are never treated
    /// as PNG.
    /// </summary>
    private static bool IsPng(byte[] data) => data.Length > 3 && data[0] == 0x89 && data[1] == 'P';

    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// Applies one extra replacement on top of HTML encoding before the text is used in an
    /// attribute.
    /// </summary>
    private static string EncodeAttr(string text) => Encode(text).Replace(StringTable.StringAt198(), StringTable.StringAt199());

    /// <summary>
    /// The report as one printable page: the title, the facts, the channel table (number, picture,
    /// the report's columns; a passed channel's cells marked pass, the others fail), the date, the
    /// two signature blocks and the data script ReportExport reads back.
    /// </summary>
    internal static string Build(AcceptanceReport report, string title, string data, Func<AcceptanceRow, byte[]> picture)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Encode(title)).Append("</title><style>")
            .Append(Style).Append("</style></head><body><div class=\"page\"><header>");
        // The business logo stands before the title.
        if (App.Licensing.LicenseGate.BrandLogo() is { } logo)
            html.Append("<img class=\"logo\" src=\"data:image/").Append(IsPng(logo) ? "png" : "jpeg").Append(";base64,").Append(Convert.ToBase64String(logo)).Append("\" alt=\"\">");
        html.Append("<h1>").Append(Encode(title)).Append("</h1></header><dl class=\"facts\">");
        foreach (var (key, value) in report.Facts)
            html.Append("<dt>").Append(Encode(key)).Append("</dt><dd>").Append(Encode(value)).Append("</dd>");
        html.Append("</dl><table class=\"channels\"><colgroup><col class=\"no\"><col class=\"pic\"></colgroup><thead><tr><th>#</th><th class=\"pic\">")
            .Append(Encode(StringTable.PictureHeader())).Append("</th>");
        foreach (var column in report.Columns)
            html.Append("<th>").Append(Encode(column)).Append("</th>");
        html.Append("</tr></thead><tbody>");
        for (var i = 0; i < report.Rows.Count; i++)
        {
            var row = report.Rows[i];
            html.Append("<tr><td>").Append(i + 1).Append("</td><td class=\"pic\">");
            if (picture(row) is { } image)
                html.Append("<img src=\"data:image/").Append(IsPng(image) ? "png" : "jpeg").Append(";base64,").Append(Convert.ToBase64String(image))
                    .Append("\" alt=\"").Append(EncodeAttr(row.Camera)).Append("\">");
            html.Append("</td>");
            foreach (var column in report.Columns)
                html.Append(row.Passed ? "<td class=\"pass\">" : "<td class=\"fail\">").Append(Encode(row.Values.GetValueOrDefault(column) ?? string.Empty)).Append("</td>");
            html.Append("</tr>");
        }
        html.Append("</tbody></table><p class=\"date\">").Append(Encode(report.At.ToString(StringTable.DateTimeFormat()))).Append("</p><div class=\"signatures\">");
        foreach (var signer in report.Facts.Take(2))
            html.Append("<div><h2>").Append(Encode(signer.Key)).Append("</h2><p>").Append(Encode(signer.Value)).Append("</p></div>");
        html.Append("</div></div>").Append(ReportExport.EmbedInHtml(data)).Append("</body></html>");
        return html.ToString();
    }
}
