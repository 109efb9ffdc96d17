using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Core;

/// <summary>Checks the phone and e-mail fields of <see cref="ContactInfo"/>; empty fields are skipped.</summary>
public static class ContactValidation
{
  /// <summary>
  /// "(028) 3822-1234" becomes "02838221234". A leading "+" is kept, so it fails the digits-only
  /// check.
  /// </summary>
  public static string Normalize(string value) => Regex.Replace(value, @"[\s\-()]+", "");

  /// <summary>Runs <see cref="ContactInfo.Validate"/> first, then checks the phone and e-mail shapes.</summary>
  public static void ValidateContacts(ContactInfo contact)
  {
    contact.Validate();

    // Phone and Zalo must each be 7–15 digits after cleanup.
    foreach (var phone in new[] { contact.Hotline, contact.Zalo }) {
      if (0 < phone.Length && !Regex.IsMatch(Normalize(phone), @"^\d{7,15}$"))
        throw new ArgumentException("Phone and Zalo must be 7–15 digits (spaces, dashes, brackets allowed).");
    }

    // One address only: "a@x,b@y" and comma-separated lists never belong in this field.
    if (0 < contact.Email.Length) {
      MailAddress address;

      if (!MailAddress.TryCreate(contact.Email, out address) || address.Address != contact.Email || contact.Email.Contains('\r') || contact.Email.Contains('\n')) {
        throw new ArgumentException("Email must be a single address.");
      }
    }
  }
}
