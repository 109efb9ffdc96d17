// Hidden palette: fields keep their type's default (see CONVENTIONS.md).
namespace App.Cameras;

internal static class D
{
    internal static System.Drawing.Color A;
    internal static System.Drawing.Color a;
    internal static System.Drawing.Color aA;
    internal static System.Drawing.Color aa;
    internal static System.Drawing.Color aB;
    internal static System.Drawing.Color ab;
    internal static System.Drawing.Color aC;
    internal static System.Drawing.Color B;
    internal static System.Drawing.Color c;
    internal static System.Drawing.Color cnp;
    internal static System.Drawing.Color F;
    internal static System.Drawing.Color f;
    internal static System.Drawing.Color G;
    internal static System.Drawing.Color g;
    internal static System.Drawing.Color h;
    internal static System.Drawing.Color I;
    internal static System.Drawing.Color J;
    internal static System.Drawing.Color M;
    internal static System.Drawing.Color n;
    internal static System.Drawing.Color q;
    internal static System.Drawing.Color u;
    internal static System.Drawing.Color V;
    internal static System.Drawing.Color v;
    internal static System.Drawing.Color Z;
    internal static System.Drawing.Color z;
}
