/*
 * Holds five values, Code, At, Reason, By and Made, as an immutable object whose equality depends
 * on its contents. Two instances are equal only when every field matches. The hash mixes the same
 * fields in the same order, so equal instances always hash alike. The public constructor and Clone
 * fill the readonly fields, and the init accessors can replace them only during object
 * initialization. ToString builds labelled text through PrintMembers, and Deconstruct returns the
 * values in constructor order.
 */
using System.Runtime.CompilerServices;
namespace Attendance;

public sealed class AuditRecord : System.IEquatable<AuditRecord>
{
    private readonly string code;
    private readonly System.DateTime at;
    private readonly string reason;
    private readonly string by;
    private readonly System.DateTime made;

    public AuditRecord(string Code, System.DateTime At, string Reason, string By, System.DateTime Made)
    {
        code = Code;
        at = At;
        reason = Reason;
        by = By;
        made = Made;
    }

    /// <summary>
    /// Type tag used by both Equals and GetHashCode; because the class is sealed, it is the same
    /// for every instance.
    /// </summary>
    private System.Type EqualityContract
    {
        get
        {
            return typeof(AuditRecord);
        }
    }

    public string Code
    {
        get
        {
            return code;
        }

        // Init accessors may write the readonly fields, so a value can change only inside an
        // object initializer and stays fixed afterward.
        init
        {
            code = value;
        }
    }

    public System.DateTime At
    {
        get
        {
            return at;
        }

        init
        {
            at = value;
        }
    }

    public string Reason
    {
        get
        {
            return reason;
        }

        init
        {
            reason = value;
        }
    }

    public string By
    {
        get
        {
            return by;
        }

        init
        {
            by = value;
        }
    }

    public System.DateTime Made
    {
        get
        {
            return made;
        }

        init
        {
            made = value;
        }
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        _ = builder.Append(Resources.Messages.KG());
        _ = builder.Append(Resources.Messages.ac());
        // PrintMembers returns true on every path, so a space always separates the last member
        // from the closing brace.
        if (PrintMembers(builder))
        {
            _ = builder.Append(' ');
        }
        _ = builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, instead
        // of letting deeply nested formatting overflow it.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        _ = builder.Append(Resources.Messages.Kd());
        _ = builder.Append((object)Code);
        _ = builder.Append(Resources.Messages.dm());
        _ = builder.Append(At.ToString());
        _ = builder.Append(Resources.Messages.Db());
        _ = builder.Append((object)Reason);
        _ = builder.Append(Resources.Messages.dn());
        _ = builder.Append((object)By);
        _ = builder.Append(Resources.Messages.dN());
        _ = builder.Append(Made.ToString());
        return true;
    }

    public static bool operator !=(AuditRecord left, AuditRecord right)
    {
        return !(left == right);
    }

    public static bool operator ==(AuditRecord left, AuditRecord right)
    {
        // The reference check first makes null == null true. After that, a null left side yields
        // false, and Equals handles a null right side.
        return (object)left == (object)right || ((object)left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by a fixed constant and adds the next field's
        // hash, so field order matters. A null string adds zero.
        return ((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(code)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime>.Default.GetHashCode(at)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(reason)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(by)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime>.Default.GetHashCode(made);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as AuditRecord);
    }

    public bool Equals(AuditRecord? other)
    {
        // DateTime equality compares ticks only, so two At or Made values with equal ticks but
        // different Kind count as equal.
        return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(code, other.code) && System.Collections.Generic.EqualityComparer<System.DateTime>.Default.Equals(at, other.at) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(reason, other.reason) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(by, other.by) && System.Collections.Generic.EqualityComparer<System.DateTime>.Default.Equals(made, other.made));
    }

    public AuditRecord Clone()
    {
        // Returns a new instance with the same field values through the private copy constructor;
        // the string fields share their references with the original.
        return new AuditRecord(this);
    }

    private AuditRecord(AuditRecord original)
    {
        code = original.code;
        at = original.at;
        reason = original.reason;
        by = original.by;
        made = original.made;
    }

    /// <summary>
    /// Supports positional syntax such as var (code, at, reason, by, made) = record, in the same
    /// order as the constructor.
    /// </summary>
    public void Deconstruct(out string Code, out System.DateTime At, out string Reason, out string By, out System.DateTime Made)
    {
        Code = this.Code;
        At = this.At;
        Reason = this.Reason;
        By = this.By;
        Made = this.Made;
    }
}
