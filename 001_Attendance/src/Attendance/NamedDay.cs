/*
 * Pairs a DateOnly with a Name as an immutable value. Equality, == and the hash all depend on both
 * fields, so two instances with the same day but different names are distinct. ToString builds
 * labelled text from Resources.Messages pieces through PrintMembers. Clone copies through a
 * private constructor, and Deconstruct splits the value into (Day, Name).
 */
using System.Runtime.CompilerServices;
namespace Attendance;

public sealed class NamedDay : System.IEquatable<NamedDay>
{
    private readonly System.DateOnly day;
    private readonly string name;

    public NamedDay(System.DateOnly Day, string Name)
    {
        day = Day;
        name = Name;
    }

    private System.Type EqualityContract
    {
        get
        {
            return typeof(NamedDay);
        }
    }

    public System.DateOnly Day
    {
        get
        {
            return day;
        }

        // Init lets an object initializer overwrite the readonly field; after construction the
        // value is fixed.
        init
        {
            day = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }

        init
        {
            name = value;
        }
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        _ = builder.Append(Resources.Messages.Kf());
        _ = builder.Append(Resources.Messages.ac());
        // PrintMembers always returns true, so the output always has a space before the closing
        // brace.
        if (PrintMembers(builder))
        {
            _ = builder.Append(' ');
        }
        _ = builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        _ = builder.Append(Resources.Messages.iJ());
        // DateOnly.ToString uses the current culture's short date format, so this text varies by
        // culture.
        _ = builder.Append(Day.ToString());
        _ = builder.Append(Resources.Messages.bV());
        _ = builder.Append((object)Name);
        return true;
    }

    public static bool operator !=(NamedDay left, NamedDay right)
    {
        return !(left == right);
    }

    public static bool operator ==(NamedDay left, NamedDay right)
    {
        // The reference check makes null == null true; a null left side otherwise yields false.
        return (object)left == (object)right || ((object)left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Combines the type tag, day and name, multiplying by a constant between each step, so
        // equal instances always share a hash. A null name adds zero.
        return (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateOnly>.Default.GetHashCode(day)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as NamedDay);
    }

    public bool Equals(NamedDay? other)
    {
        // Name compares ordinally and case-sensitively, so names differing only in letter case
        // make two days unequal, while two null names are equal.
        return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<System.DateOnly>.Default.Equals(day, other.day) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name));
    }

    public NamedDay Clone()
    {
        return new NamedDay(this);
    }

    private NamedDay(NamedDay original)
    {
        day = original.day;
        name = original.name;
    }

    /// <summary>
    /// Allows var (day, name) = namedDay.
    /// </summary>
    public void Deconstruct(out System.DateOnly Day, out string Name)
    {
        Day = this.Day;
        Name = this.Name;
    }
}
