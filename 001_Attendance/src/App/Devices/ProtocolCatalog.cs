namespace App.Devices;

/// <summary>The maker of a camera a recorder lists, from its model code.</summary>
public static class ProtocolCatalog
{
    /// <summary>For a camera on the recorder's own protocol: its maker, or the recorder's maker when the model says nothing.</summary>
    public static string MakerOrRecorderMaker(string model)
    {
        var maker = MakerOf(model);
        return maker.Length > 0 ? maker : CaltaRio.Core.BrandCatalog.All.First(brand => brand.Id == "dahua").Name;
    }

    /// <summary>The maker the model code names; empty when the model is blank.</summary>
    public static string MakerOf(string model) =>
        string.IsNullOrWhiteSpace(model) ? "" : CaltaRio.Core.BrandCatalog.Identify("", model, false).Brand;
}
