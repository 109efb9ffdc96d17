namespace ErrorKinds;

/// <summary>Base of the cloud stores that keep the program's files.</summary>
public abstract class CloudProvider
{
}
