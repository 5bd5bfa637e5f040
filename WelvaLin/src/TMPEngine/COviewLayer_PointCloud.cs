/*
 * Layer class that adds nothing to COviewLayer beyond an internal constructor.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_PointCloud : COviewLayer
    {
        internal COviewLayer_PointCloud(CGeoDatabase db, ulong hLayer) : base(db, hLayer) { }
    }

}
