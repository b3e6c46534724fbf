/*
 * Holds epsilon, a shared double constant equal to 1e-5.
 */
namespace CALTADEX.f
{
    public static class C
    {
        public const double epsilon = 0.00001;
    }
}
