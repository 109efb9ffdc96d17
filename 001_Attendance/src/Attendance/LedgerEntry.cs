/*
 * Describes one entry for a Code on a given Day: its Kind, whether it is Paid, a numeric Part and
 * a Note. It is an immutable value with field-by-field equality. Equals, == and GetHashCode all
 * walk the same six fields in the same order, so equal entries hash alike. ToString assembles
 * labelled text from Resources.Messages pieces through PrintMembers. Clone copies through a
 * private constructor, and Deconstruct yields the six values in constructor order.
 */
namespace Attendance;

public sealed class LedgerEntry : System.IEquatable<LedgerEntry>
{
    private readonly string code;
    private readonly System.DateOnly day;
    private readonly string kind;
    private readonly bool paid;
    private readonly double part;
    private readonly string note;

    /// <summary>
    /// Part defaults to 1, so a caller passing only Code, Day, Kind and Paid gets Part = 1. No
    /// range check is made, so zero, negative or fractional values are stored as given.
    /// </summary>
    public LedgerEntry(string Code, System.DateOnly Day, string Kind, bool Paid, double Part = 1d, string Note = "")
    {
        code = Code;
        day = Day;
        kind = Kind;
        paid = Paid;
        part = Part;
        note = Note;
    }

    /// <summary>
    /// Type tag mixed into Equals and GetHashCode; because the class is sealed, it never differs
    /// between instances.
    /// </summary>
    private System.Type EqualityContract
    {
        get
        {
            return typeof(LedgerEntry);
        }
    }

    public string Code
    {
        get
        {
            return code;
        }

        init
        {
            code = value;
        }
    }

    public System.DateOnly Day
    {
        get
        {
            return day;
        }

        init
        {
            day = value;
        }
    }

    public string Kind
    {
        get
        {
            return kind;
        }

        init
        {
            kind = value;
        }
    }

    public bool Paid
    {
        get
        {
            return paid;
        }

        // Init accessors may assign the readonly fields, but only during object initialization;
        // afterward the entry cannot change.
        init
        {
            paid = value;
        }
    }

    public double Part
    {
        get
        {
            return part;
        }

        init
        {
            part = value;
        }
    }

    public string Note
    {
        get
        {
            return note;
        }

        init
        {
            note = value;
        }
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        _ = builder.Append(Resources.Messages.KD());
        _ = builder.Append(Resources.Messages.ac());
        // PrintMembers always returns true, so a space is always written before the closing brace.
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
        _ = builder.Append(Resources.Messages.Kd());
        _ = builder.Append((object)Code);
        _ = builder.Append(Resources.Messages.KE());
        _ = builder.Append(Day.ToString());
        _ = builder.Append(Resources.Messages.aL());
        _ = builder.Append((object)Kind);
        _ = builder.Append(Resources.Messages.Ke());
        _ = builder.Append(Paid.ToString());
        _ = builder.Append(Resources.Messages.KF());
        // double.ToString uses the current culture, so a Part of 0.5 may print as 0,5 where the
        // decimal separator is a comma.
        _ = builder.Append(Part.ToString());
        _ = builder.Append(Resources.Messages.CD());
        _ = builder.Append((object)Note);
        return true;
    }

    public static bool operator !=(LedgerEntry left, LedgerEntry right)
    {
        return !(left == right);
    }

    public static bool operator ==(LedgerEntry left, LedgerEntry right)
    {
        // null == null is true by the reference check. A null left side against a non-null right
        // is false, and Equals covers a null right side.
        return (object)left == (object)right || ((object)left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // The running hash is multiplied by a constant before each field's hash is added, in field
        // order. Null strings add zero, and the bool and double use their own hashes.
        return (((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(code)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateOnly>.Default.GetHashCode(day)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(kind)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(paid)) * -1521134295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(part)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(note);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as LedgerEntry);
    }

    public bool Equals(LedgerEntry? other)
    {
        // Part is compared exactly, so 0.1 + 0.2 and 0.3 differ, while NaN equals NaN under this
        // comparer. Code, Kind and Note compare ordinally and case-sensitively.
        return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(code, other.code) && System.Collections.Generic.EqualityComparer<System.DateOnly>.Default.Equals(day, other.day) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(kind, other.kind) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(paid, other.paid) && System.Collections.Generic.EqualityComparer<double>.Default.Equals(part, other.part) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(note, other.note));
    }

    public LedgerEntry Clone()
    {
        // Creates an independent instance with identical field values through the private copy
        // constructor.
        return new LedgerEntry(this);
    }

    private LedgerEntry(LedgerEntry original)
    {
        code = original.code;
        day = original.day;
        kind = original.kind;
        paid = original.paid;
        part = original.part;
        note = original.note;
    }

    /// <summary>
    /// Enables var (code, day, kind, paid, part, note) = entry, with the values in constructor
    /// order.
    /// </summary>
    public void Deconstruct(out string Code, out System.DateOnly Day, out string Kind, out bool Paid, out double Part, out string Note)
    {
        Code = this.Code;
        Day = this.Day;
        Kind = this.Kind;
        Paid = this.Paid;
        Part = this.Part;
        Note = this.Note;
    }
}
