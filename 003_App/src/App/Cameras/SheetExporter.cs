/*
 * Builds an Excel workbook with ClosedXML from a sequence of order rows and saves it to the given
 * path. A summary sheet comes first, with a title, the period, the generation time and five
 * headline figures. A local helper then writes five tabular sheets: order detail, a VAT breakdown,
 * a monthly summary, a client ranking and line detail. Most aggregates keep only rows that are
 * orders and not cancelled, while the two detail sheets list every row. The cancellation token is
 * checked once per data row while sheets are filled, so a cancelled export throws before anything
 * is saved.
 */
using ClosedXML.Excel;

namespace App.Cameras;

internal static class SheetExporter
{
    /// <summary>
    /// Each figure and each sheet enumerates rows again, so each one reflects the sequence as it
    /// yields at that pass. The workbook is disposed when the method exits, through the using
    /// declaration.
    /// </summary>
    public static void Export(
        string path,
        IEnumerable<OrderRow> rows,
        DateOnly from,
        DateOnly to,
        decimal totalHt,
        CancellationToken ct)
    {
        using var wb = new XLWorkbook();

        var green = XLColor.FromHtml("#1F8A3C");
        var darkGreen = XLColor.FromHtml("#14552A");
        var lightFill = XLColor.FromHtml("#F6FAF7");

        var sum = wb.AddWorksheet("Récapitulatif");
        // Merging columns 1 to 8 of row 1 lets the 20-point title span columns A to H. The colour
        // is set on the same range in a second statement because the first chain ends on FontSize.
        sum.Range(1, 1, 1, 8).Merge()
            .SetValue("Rendarel - Recap")
            .Style.Font.SetBold().Font.FontSize = 20;
        sum.Range(1, 1, 1, 8).Style.Font.FontColor = green;
        sum.Cell(2, 1).Value = $"Période : {from:yyyy-MM-dd} -> {to:yyyy-MM-dd}";
        sum.Cell(2, 1).Style.Font.Italic = true;
        sum.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;
        sum.Cell(3, 1).Value = $"Généré le {DateTime.Now:yyyy-MM-dd HH:mm}";

        // The client count spans every row, cancelled and non-order rows included. The HT and TTC
        // sums keep only net orders.
        var distinctClients = rows.Select(r => r.Destinataire).Distinct().Count();
        var ht = rows.Where(r => r.EstCommande && !r.EstAnnule).Sum(r => r.TotalHT);
        var ttc = rows.Where(r => r.EstCommande && !r.EstAnnule).Sum(r => r.TotalTTC);

        // Each entry holds a label, a value and an optional number format, used only for the two
        // amounts.
        var kpis = new (string, object, string?)[]
        {
            ("Clients",        distinctClients, null),
            ("Commandes net",  rows.Count(r => r.EstCommande && !r.EstAnnule), null),
            ("HT",             ht,    "#,##0.00 €"),
            ("TTC",            ttc,   "#,##0.00 €"),
            ("Annulées",       rows.Count(r => r.EstAnnule), null),
        };
        var startRow = 5;
        for (var i = 0; i < kpis.Length; i++)
        {
            // Figures sit on every other column, so i = 0..4 gives columns 1, 3, 5, 7 and 9.
            // Labels go in row 5 and values in row 6.
            var col = 1 + i * 2;
            sum.Cell(startRow, col).Value = kpis[i].Item1;
            sum.Cell(startRow, col).Style.Font.SetBold();
            sum.Cell(startRow, col).Style.Fill.BackgroundColor = lightFill;

            // The two sums are decimal and keep that type. Every other value here is a count, and
            // it goes through Convert.ToInt64 so both branches give a numeric cell value.
            sum.Cell(startRow + 1, col).Value = kpis[i].Item2 is decimal d ? (XLCellValue)d : Convert.ToInt64(kpis[i].Item2);
            sum.Cell(startRow + 1, col).Style.Font.SetBold().Font.FontSize = 16;
            sum.Cell(startRow + 1, col).Style.Font.FontColor = green;
            if (kpis[i].Item3 is { } fmt)
                sum.Cell(startRow + 1, col).Style.NumberFormat.Format = fmt;
            sum.Cell(startRow + 1, col).Style.Fill.BackgroundColor = lightFill;
        }

        // Writes a titled sheet with the title in row 1, headers in row 3 and data from row 4.
        // Each data array must follow the header order.
        void WriteSheet(
            string name, string title,
            string[] headers,
            IEnumerable<object[]> data)
        {
            var ws = wb.AddWorksheet(name);
            ws.Cell(1, 1).Value = title;
            ws.Cell(1, 1).Style.Font.SetBold().Font.FontSize = 14;
            for (var c = 0; c < headers.Length; c++)
                ws.Cell(3, c + 1).Value = headers[c];

            var r = 4;
            foreach (var row in data)
            {
                // Cancellation is checked before each data row, so a long sheet can stop part way.
                ct.ThrowIfCancellationRequested();
                for (var c = 0; c < row.Length; c++)
                {
                    var cell = ws.Cell(r, c + 1);
                    // Only null, double, decimal, int and DateTime keep a native cell type here;
                    // any other value falls to default and is written as its ToString()
                    // text.
                    switch (row[c])
                    {
                        case null: break;
                        case double dd: cell.Value = dd; break;
                        case decimal mm: cell.Value = mm; break;
                        case int ii: cell.Value = ii; break;
                        case DateTime d:
                            cell.Value = d;
                            // A value at midnight shows as a date only. Any other time of day also
                            // shows hours and minutes.
                            cell.Style.DateFormat.Format = d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm";
                            break;
                        default: cell.Value = row[c].ToString(); break;
                    }
                }
                r++;
            }
            // With no data, r stays 4 and r - 1 = 3, so Math.Max keeps the filter on the header
            // row alone. With 10 rows, r ends at 14 and the filter covers rows 3 to 13.
            ws.Range(3, 1, Math.Max(3, r - 1), headers.Length).SetAutoFilter();
            ws.Row(3).Style.Font.SetBold();
            // Freezing three rows keeps the title, the blank row and the headers in view while
            // scrolling.
            ws.SheetView.FreezeRows(3);
            ws.Columns().AdjustToContents();
        }

        // Has one row per input row whatever its status, with 15 values in header order.
        WriteSheet("Commandes", "Détail des commandes",
            new[] { "Date", "N°", "Statut", "Client", "Mode", "Vendeur",
                    "Lignes", "HT brut", "Remise", "HT net", "TVA", "TTC",
                    "Total HT (calc)", "Total TTC (calc)", "Commentaire" },
            rows.Select(r => new object[]
            {
                r.Date,
                r.NumeroCommande,
                r.Statut,
                r.Destinataire,
                r.ModeReglement,
                r.Vendeur,
                r.NbLignes,
                r.TotalHtBrut,
                r.TotalRemise,
                r.TotalHT,
                r.TotalTVA,
                r.TotalTTC,
                r.TotalHTCalcul,
                r.TotalTTCCalcul,
                r.Commentaire,
            }));

        // Gathers the lines of net orders, groups them by VAT rate and sums each group, largest
        // base first.
        var byTva = rows.Where(r => r.EstCommande && !r.EstAnnule)
                        .SelectMany(r => r.Lignes)
                        .GroupBy(l => l.Tva)
                        .Select(g => new
                        {
                            Tva = g.Key,
                            HT = g.Sum(l => l.TotalHT),
                            TVA = g.Sum(l => l.TotalTVA),
                            TTC = g.Sum(l => l.TotalTTC)
                        })
                        .OrderByDescending(x => x.HT);

        WriteSheet("TVA", "Ventilation TVA",
            new[] { "TVA %", "Base HT", "TVA", "TTC" },
            byTva.Select(x => new object[] { x.Tva, x.HT, x.TVA, x.TTC }));

        // Groups net orders by calendar year and month, counting distinct clients within each
        // month, in chronological order.
        var grouped = rows.Where(r => r.EstCommande && !r.EstAnnule)
                          .GroupBy(r => new { r.Date.Year, r.Date.Month })
                          .Select(g => new
                          {
                              Year = g.Key.Year,
                              Month = g.Key.Month,
                              Clients = g.Select(x => x.Destinataire).Distinct().Count(),
                              Commandes = g.Count(),
                              HT = g.Sum(x => x.TotalHT),
                              TTC = g.Sum(x => x.TotalTTC)
                          })
                          .OrderBy(x => x.Year).ThenBy(x => x.Month);

        WriteSheet("Mensuel", "Synthèse mensuelle (net, hors annulées)",
            new[] { "Année", "Mois", "Clients", "Commandes", "HT", "TTC" },
            grouped.Select(x => new object[] { x.Year, x.Month, x.Clients, x.Commandes, x.HT, x.TTC }));

        // First and last purchase come from the earliest and latest Date. Sellers are the distinct
        // non-empty names, joined in the order they first appear.
        var clients = rows.Where(r => r.EstCommande && !r.EstAnnule)
                          .GroupBy(r => r.Destinataire)
                          .Select(g => new
                          {
                              Client = g.Key,
                              Commandes = g.Count(),
                              HT = g.Sum(x => x.TotalHT),
                              TTC = g.Sum(x => x.TotalTTC),
                              Premier = g.Min(x => x.Date),
                              Dernier = g.Max(x => x.Date),
                              Vendeurs = string.Join(", ", g.Select(x => x.Vendeur).Where(s => !string.IsNullOrEmpty(s)).Distinct())
                          })
                          .OrderByDescending(x => x.HT);

        WriteSheet("Clients", "Classement clients (cumul période)",
            new[] { "Client", "Commandes", "HT", "TTC", "Premier achat", "Dernier achat", "Vendeurs" },
            clients.Select(c => new object[]
            {
                c.Client, c.Commandes, c.HT, c.TTC, c.Premier, c.Dernier, c.Vendeurs
            }));

        // Has one row per line of every input row, cancelled ones included. The order's date,
        // number, status and client are repeated on each of its lines.
        WriteSheet("Lignes articles", "Détail des lignes",
            new[] { "Date", "N° cmd", "Statut", "Client", "Cat", "Réf EDI", "Gencode",
                    "Référence", "Désignation", "Qté cmd", "Qté liv", "PU HT", "Remise %",
                    "TVA %", "Total HT", "Total TVA", "Total TTC", "Commentaire" },
            rows.SelectMany(r => r.Lignes.Select(l => new object[]
            {
                r.Date,
                r.NumeroCommande,
                r.Statut,
                r.Destinataire,
                l.Categorie,
                l.ReferenceEdi,
                l.CodeGencode,
                l.ReferenceArticle,
                l.Designation,
                l.QteCommandee,
                l.QteLivree,
                l.PrixUnitaireHT,
                l.TauxRemise,
                l.Tva,
                l.TotalHT,
                l.TotalTVA,
                l.TotalTTC,
                l.Commentaire
            })));

        // The file is written only here, after every sheet is built.
        wb.SaveAs(path);
    }
}
