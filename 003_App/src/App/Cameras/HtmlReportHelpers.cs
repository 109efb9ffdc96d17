using System.Net;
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
}
