namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// Define constant values
    /// </summary>
    static class Global
    {
        /// <summary>
        /// Zero means no fuzzy allowance by default.
        /// </summary>
        public static double FuzzyTolerance = 0.0;//default value
        public static double kStdEpsilon = 1.0E-6;
    }
}
