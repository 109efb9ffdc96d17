/*
 * Holds the business's contact details, read from and written to business.json in a caller-given
 * folder. Load returns a record with every field empty, without validating it, when the file is
 * missing. A file that is read is checked by Validate, and Save runs Validate before writing, so
 * both the length, https and logo-name rules apply in each direction.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Core;

/// <summary>
/// Contact details of the business, stored as business.json in a given folder.
/// </summary>
public sealed record class ContactInfo
{
  public string CompanyName { get; init; } = "";

  public string Hotline { get; init; } = "";

  public string Zalo { get; init; } = "";

  public string Email { get; init; } = "";

  public string Website { get; init; } = "";

  public string SupportHours { get; init; } = "";

  public string LogoFile { get; init; } = "";

  public void Validate()
  {
    // CompanyName is required: a whitespace-only value or one over 120 characters fails, while the
    // other fields may stay empty.
    if (String.IsNullOrWhiteSpace(CompanyName) || 120 < CompanyName.Length) {
      throw new ArgumentException("Company name must be 1..120 characters.");
    }
    // Hotline through SupportHours are capped at 500 characters each, and LogoFile is checked
    // separately below.
    if (new[] { Hotline, Zalo, Email, Website, SupportHours }.Any(field => field.Length > 500))
      throw new ArgumentException("Fields cannot be longer than 500 characters.");
    if (0 < Website.Length) {
      Uri uri;

      if (!Uri.TryCreate(Website, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0) {
        throw new ArgumentException("Website must be absolute https without embedded credentials.");
      }
    }
    if (0 < LogoFile.Length) {
      // Comparing with Path.GetFileName rejects any directory part, so "img/logo.png" fails. The
      // extension check ignores case, so "Logo.PNG" passes.
      if (Path.GetFileName(LogoFile) != LogoFile
        || !new[] { ".png", ".jpg", ".jpeg"}.Contains(Path.GetExtension(LogoFile).ToLowerInvariant())
      ) {
        throw new ArgumentException("Logo must be a plain png/jpg file name.");
      }
    }
  }

  public static ContactInfo Load(string directory)
  {
    var path = Path.Combine(directory, "business.json");

    if (!File.Exists(path)) {
      return new ContactInfo();
    }

    var contact = JsonSerializer.Deserialize<ContactInfo>(File.ReadAllText(path));
    // A file holding only the JSON literal null deserializes to null and lands here.
    if (contact is null) {
      throw new InvalidDataException("Business file is empty.");
    }

    contact.Validate();
    return contact;
  }

  public void Save(string directory)
  {
    Validate();

    var path = Path.Combine(directory, "business.json");
    // Write to a temporary file first, then move it over the old one.
    File.WriteAllText(path + ".new", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    // Passing true lets the move replace an existing business.json.
    File.Move(path + ".new", path, true);
  }
}
