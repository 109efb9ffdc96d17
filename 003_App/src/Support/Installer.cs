namespace Support;

/// <summary>The installed build of the program, which error reports are told apart by.</summary>
internal sealed record Installer(string Version)
{
    public static Installer Current { get; } = new(typeof(Installer).Assembly.GetName().Version!.ToString());
}
