using WelvaLin.Serialize;

namespace WelvaLin.Geometry
{
}
