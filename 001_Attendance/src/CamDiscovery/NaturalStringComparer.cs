// The natural-order string comparer the discovery and attendance code name NaturalStringComparer is
// CaltaRio.Core.NaturalOrder (004): one class under two names.
global using NaturalStringComparer = CaltaRio.Core.NaturalOrder;
