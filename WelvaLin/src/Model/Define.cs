/*
 * Holds the file name of the native model library as a constant.
 */
using WelvaLin.Geometry;

namespace WelvaLin.Model
{
    #region Define
    static class Define
    {
        public const string Y_Model = "Y_Model_64.dll";
    }
    #endregion
}
