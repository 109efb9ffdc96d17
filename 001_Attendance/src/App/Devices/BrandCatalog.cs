/*
 * Keeps a fixed, ordered table of brand profiles and finds one by id. Each entry is a
 * VendorFeature built from three resource strings and three flags; what those arguments mean is
 * set by VendorFeature's constructor. The table is built once, when the class is first used, and
 * FindBrand does a straight linear scan over it, so lookups cost time in proportion to the table's
 * length.
 */
using System;
using System.Linq;

namespace App.Devices;

/// <summary>
/// The brands (and the generic profile) the program knows, looked up by id.
/// </summary>
public static class BrandCatalog
{
    /// <summary>
    /// The array is read in order by FindBrand, so if two entries ever share an Id, the earlier one
    /// is returned and the later one is never reached. The second and third arguments repeat across
    /// entries (several rows pass the same resource call), so only the Id needs to tell rows apart.
    /// The sixth flag is true on a single row and the fifth is false on just two. When adding a
    /// row, check which position each flag occupies in the constructor. `readonly` fixes only the
    /// array reference. An element assigned by other code would be seen by every later lookup.
    /// </summary>
    public static readonly VendorFeature[] Brands = new[]
    {
        new VendorFeature(Resources.Messages.UF(), Resources.Messages.yU(), Resources.Messages.yu(), true, true, false),
        new VendorFeature(Resources.Messages.Ph(), Resources.Messages.yV(), Resources.Messages.yu(), true, true, false),
        new VendorFeature(Resources.Messages.pw(), Resources.Messages.yv(), Resources.Messages.yW(), true, true, false),
        new VendorFeature(Resources.Messages.pT(), Resources.Messages.yw(), Resources.Messages.nl(), false, true, false),
        new VendorFeature(Resources.Messages.pt(), Resources.Messages.yX(), Resources.Messages.yx(), false, true, false),
        new VendorFeature(Resources.Messages.pX(), Resources.Messages.yY(), Resources.Messages.Ui(), false, true, false),
        new VendorFeature(Resources.Messages.py(), Resources.Messages.yy(), Resources.Messages.yZ(), false, true, true),
        new VendorFeature(Resources.Messages.yz(), Resources.Messages.ZA(), Resources.Messages.yZ(), false, false, false),
        new VendorFeature(Resources.Messages.pZ(), Resources.Messages.Za(), Resources.Messages.ZB(), false, true, false),
        new VendorFeature(Resources.Messages.rP(), Resources.Messages.Za(), Resources.Messages.Zb(), false, true, false),
        new VendorFeature(Resources.Messages.FV(), Resources.Messages.Za(), Resources.Messages.ZC(), false, true, false),
        new VendorFeature(Resources.Messages.rp(), Resources.Messages.Za(), Resources.Messages.YN(), false, true, false),
        new VendorFeature(Resources.Messages.pV(), Resources.Messages.Zc(), Resources.Messages.ZD(), true, true, false),
        new VendorFeature(Resources.Messages.pu(), Resources.Messages.Zd(), Resources.Messages.Rv(), false, true, false),
        new VendorFeature(Resources.Messages.bn(), Resources.Messages.ZE(), Resources.Messages.Ze(), false, false, false),
        new VendorFeature(Resources.Messages.bb(), Resources.Messages.ZF(), Resources.Messages.Zf(), true, true, false),
        new VendorFeature(Resources.Messages.pa(), Resources.Messages.ZG(), Resources.Messages.Zg(), true, true, false),
        new VendorFeature(Resources.Messages.hU(), Resources.Messages.ZH(), Resources.Messages.Zh(), true, true, false),
        new VendorFeature(Resources.Messages.hu(), Resources.Messages.ZI(), Resources.Messages.Zh(), true, true, false),
        new VendorFeature(Resources.Messages.hw(), Resources.Messages.Zi(), Resources.Messages.aW(), true, true, false),
        new VendorFeature(Resources.Messages.hX(), Resources.Messages.ZJ(), Resources.Messages.aW(), true, true, false),
        new VendorFeature(Resources.Messages.QC(), Resources.Messages.Zj(), Resources.Messages.Zh(), true, true, false),
        new VendorFeature(Resources.Messages.Qd(), Resources.Messages.ZK(), Resources.Messages.Zh(), true, true, false),
        new VendorFeature(Resources.Messages.QE(), Resources.Messages.Zk(), Resources.Messages.Zh(), true, true, false),
        new VendorFeature(Resources.Messages.Qe(), Resources.Messages.ZL(), Resources.Messages.aW(), true, true, false),
        new VendorFeature(Resources.Messages.QF(), Resources.Messages.Zl(), Resources.Messages.aW(), true, true, false),
        new VendorFeature(Resources.Messages.Qf(), Resources.Messages.ZM(), Resources.Messages.Zh(), true, true, false),
        new VendorFeature(Resources.Messages.QA(), Resources.Messages.Zm(), Resources.Messages.ZN(), true, true, false),
        new VendorFeature(Resources.Messages.Qj(), Resources.Messages.Zn(), Resources.Messages.ZO(), true, true, false),
        new VendorFeature(Resources.Messages.pU(), Resources.Messages.Zn(), Resources.Messages.ZO(), true, true, false),
        new VendorFeature(Resources.Messages.Ri(), Resources.Messages.aW(), Resources.Messages.Zo(), true, true, false),
        new VendorFeature(Resources.Messages.Rk(), Resources.Messages.aW(), Resources.Messages.ZP(), true, true, false),
        new VendorFeature(Resources.Messages.Rq(), Resources.Messages.aW(), Resources.Messages.Zp(), true, true, false),
        new VendorFeature(Resources.Messages.RS(), Resources.Messages.aW(), Resources.Messages.ZQ(), true, true, false),
        new VendorFeature(Resources.Messages.px(), Resources.Messages.Zq(), Resources.Messages.aW(), false, true, false),
        new VendorFeature(Resources.Messages.pz(), Resources.Messages.ZR(), Resources.Messages.bT(), false, true, false),
        new VendorFeature(Resources.Messages.rR(), Resources.Messages.aW(), Resources.Messages.Zr(), false, true, false),
        new VendorFeature(Resources.Messages.Px(), Resources.Messages.ZS(), Resources.Messages.yW(), true, true, false),
        new VendorFeature(Resources.Messages.Qc(), Resources.Messages.Zs(), Resources.Messages.Zg(), true, true, false),
        new VendorFeature(Resources.Messages.DC(), Resources.Messages.ZT(), Resources.Messages.Zt(), false, true, false),
        new VendorFeature(Resources.Messages.QJ(), Resources.Messages.ZU(), Resources.Messages.aW(), false, true, false),
        new VendorFeature(Resources.Messages.pf(), Resources.Messages.aW(), Resources.Messages.Zu(), true, true, false),
        new VendorFeature(Resources.Messages.Qa(), Resources.Messages.ZV(), Resources.Messages.Zv(), true, true, false),
        new VendorFeature(Resources.Messages.QB(), Resources.Messages.ZW(), Resources.Messages.aW(), true, true, false),
        new VendorFeature(Resources.Messages.rQ(), Resources.Messages.aW(), Resources.Messages.Zw(), true, true, false),
        new VendorFeature(Resources.Messages.QG(), Resources.Messages.ZX(), Resources.Messages.Zx(), false, true, false),
        new VendorFeature(Resources.Messages.pY(), Resources.Messages.ZY(), Resources.Messages.Zy(), false, true, false),
        new VendorFeature(Resources.Messages.Qh(), Resources.Messages.ZZ(), Resources.Messages.Zz(), false, true, false),
        new VendorFeature(Resources.Messages.Qg(), Resources.Messages.zA(), Resources.Messages.za(), false, true, false),
        new VendorFeature(Resources.Messages.QI(), Resources.Messages.zB(), Resources.Messages.zb(), false, true, false),
        new VendorFeature(Resources.Messages.pv(), Resources.Messages.zB(), Resources.Messages.zC(), false, true, false),
        new VendorFeature(Resources.Messages.Qb(), Resources.Messages.zc(), Resources.Messages.aW(), false, true, false),
        new VendorFeature(Resources.Messages.QH(), Resources.Messages.zD(), Resources.Messages.aW(), false, true, false),
        new VendorFeature(Resources.Messages.Qi(), Resources.Messages.zd(), Resources.Messages.zE(), true, true, false),
        new VendorFeature(Resources.Messages.QD(), Resources.Messages.ze(), Resources.Messages.aW(), true, true, false),
        new VendorFeature(Resources.Messages.pW(), Resources.Messages.zF(), Resources.Messages.zf(), false, true, false),
        new VendorFeature(Resources.Messages.rq(), Resources.Messages.aW(), Resources.Messages.zG(), false, true, false),
        new VendorFeature(Resources.Messages.rr(), Resources.Messages.aW(), Resources.Messages.zg(), true, true, false),
        new VendorFeature(Resources.Messages.rG(), Resources.Messages.aW(), Resources.Messages.rJ(), false, true, false),
    };

    /// <summary>
    /// Returns the profile whose Id equals brandId, and never returns null. An unknown id,
    /// including a null one (unless some row has a null Id), ends in an ArgumentException rather
    /// than a missing result. Callers that may pass unlisted ids must catch that exception
    /// themselves.
    /// </summary>
    public static VendorFeature FindBrand(string brandId)
    {
        // FirstOrDefault yields null when no row matches, and the throw expression turns that into
        // the exception. The == test on the Id matches character for character, so an id that
        // differs only in letter case counts as not found. For example, a lowercase form of a
        // listed id throws instead of returning the row.
        return Brands.FirstOrDefault(brand => brand.Id == brandId)
            ?? throw new ArgumentException(Resources.Messages.yt());
    }
}
