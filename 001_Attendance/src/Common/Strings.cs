// Hidden strings: Get returns its key as a placeholder (see CONVENTIONS.md).
namespace BRABENO.CaltaRio.Core.Common;

internal static class Strings
{
    internal static string Get(string key) => key;
    internal static string Get(string key, object arg) => key;
}
