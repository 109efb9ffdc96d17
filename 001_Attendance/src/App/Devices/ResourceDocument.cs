/*
 * Immutable record pairing a Resource string with a Document string, compared by value.
 */
namespace App.Devices;

public sealed record ResourceDocument(string Resource, string Document);
