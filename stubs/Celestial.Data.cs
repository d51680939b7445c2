// Stand-in replacement for the maker's Celestial.Data library, which no registry serves. src/ imports
// this namespace but calls none of its members; this type only lets the import resolve.
namespace Celestial.Data
{
    internal static class Placeholder { }
}
