/*
 * Encodes and decodes URL-safe Base64, using '-' and '_' and dropping '=' padding.
 */
using System;

namespace Display;

internal static class Base64Url {
    public static string ToBase64Url(byte[] data) {
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] FromBase64Url(string text) {
        string standard = text.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: for example, 22 characters get two '=' because
        // (4 - 22 % 4) % 4 is 2.
        return Convert.FromBase64String(standard + new string('=', (4 - standard.Length % 4) % 4));
    }
}
