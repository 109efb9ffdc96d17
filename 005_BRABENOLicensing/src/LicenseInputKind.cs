namespace BRABENO.Licensing;

/// <summary>
/// What LicenseInput.Parse found. The app's licence panel names the same kinds LicensingUrl
/// (a signed licence), LicenseKey (an activation code) and Invalid (a request code, which is sent
/// to the vendor rather than entered here).
/// </summary>
public enum LicenseInputKind
{
    Unknown,
    License,
    Request,
    Code,
    LicensingUrl = License,
    LicenseKey = Code,
    Invalid = Request,
}
