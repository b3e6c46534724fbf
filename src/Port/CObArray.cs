/*
 * Minimal collection contract: clear every element, or append one.
 */
namespace CALTADEX.Port
{
    public interface CObArray<T>
    {
        void RemoveAll();
        void Add(T v);
    }
}
