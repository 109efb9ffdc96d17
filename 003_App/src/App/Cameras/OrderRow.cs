namespace App.Cameras;

/// <summary>One sales order as SheetExporter writes it: header figures and its lines.</summary>
internal sealed class OrderRow
{
    public DateTime Date { get; init; }
    public string NumeroCommande { get; init; } = "";
    public string Statut { get; init; } = "";
    public string Destinataire { get; init; } = "";
    public string ModeReglement { get; init; } = "";
    public string Vendeur { get; init; } = "";
    public int NbLignes { get; init; }
    public decimal TotalHtBrut { get; init; }
    public decimal TotalRemise { get; init; }
    public decimal TotalHT { get; init; }
    public decimal TotalTVA { get; init; }
    public decimal TotalTTC { get; init; }
    public decimal TotalHTCalcul { get; init; }
    public decimal TotalTTCCalcul { get; init; }
    public string Commentaire { get; init; } = "";
    public bool EstCommande { get; init; }
    public bool EstAnnule { get; init; }
    public IReadOnlyList<OrderLine> Lignes { get; init; } = [];
}

/// <summary>One article line of an <see cref="OrderRow"/>.</summary>
internal sealed class OrderLine
{
    public string Categorie { get; init; } = "";
    public string ReferenceEdi { get; init; } = "";
    public string CodeGencode { get; init; } = "";
    public string ReferenceArticle { get; init; } = "";
    public string Designation { get; init; } = "";
    public decimal QteCommandee { get; init; }
    public decimal QteLivree { get; init; }
    public decimal PrixUnitaireHT { get; init; }
    public decimal TauxRemise { get; init; }
    public decimal Tva { get; init; }
    public decimal TotalHT { get; init; }
    public decimal TotalTVA { get; init; }
    public decimal TotalTTC { get; init; }
    public string Commentaire { get; init; } = "";
}
