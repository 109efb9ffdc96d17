namespace Core;

/// <summary>Base of the objects views bind to.</summary>
public abstract class ViewModelBase
{
}
