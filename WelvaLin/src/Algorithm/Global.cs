/*
 * Holds one shared, writable static tolerance value of 0.000001.
 */
namespace WelvaLin.Algorithm
{
    static class Global
    {
        public static double PointEqualRange = 0.000001;
    }
}
