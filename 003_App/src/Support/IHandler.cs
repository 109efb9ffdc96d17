/*
 * Declares one method that takes a T; the in modifier makes the interface contravariant in T.
 */
namespace Support
{
    internal interface IHandler<in T>
    {
        void CopyFrom(T value);
    }
}
