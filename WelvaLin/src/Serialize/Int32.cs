using WelvaLin.Geometry;

namespace WelvaLin.Serialize
{
}
