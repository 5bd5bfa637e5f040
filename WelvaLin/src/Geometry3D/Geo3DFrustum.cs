using System;
using System.Collections.Generic;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Frustum.
    /// </summary>
    public class Geo3DFrustum
    {
        /// <summary> Plane in this frustum. </summary>
        public Geo3DPlane[] Plane = new Geo3DPlane[] { new Geo3DPlane(), new Geo3DPlane(), new Geo3DPlane(),
                                                  new Geo3DPlane(), new Geo3DPlane(), new Geo3DPlane() };
        /// <summary> World-coordinate position. </summary>
        public Geo3DPoint Pos = new Geo3DPoint();
        /// <summary> World-coordinate vector. </summary>
        public Geo3DPoint V = new Geo3DPoint();
        /// <summary> Up vector of the camera. </summary>
        public Geo3DPoint Up = new Geo3DPoint();

        /// <summary> Normalized vector of Right. </summary>
        public double Width;
        /// <summary> Normalized vector of Up. </summary>
        public double Height;
        /// <summary> In radians. </summary>
        public double fovy;
        /// <summary> The tangent of the angle between the X, Y field of view. </summary>
        public double aspectRatio;
        /// <summary> Distence from the camera position to the near clip plane. </summary>
        public double znear;
        /// <summary> Distence from the camera position to the far clip plane. </summary>
        public double zfar;
        /// <summary> Is Ok. </summary>
        public bool ok;


        // Position, vector, Up history

        /// <summary> Position history. </summary>
        public List<Geo3DPoint> Poss = new List<Geo3DPoint>();
        /// <summary> Vector history. </summary>
        public List<Geo3DPoint> Vs = new List<Geo3DPoint>();
        /// <summary> Up vector of the camera history. </summary>
        public List<Geo3DPoint> Ups = new List<Geo3DPoint>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public Geo3DFrustum()
        {
            // ok stays false until ResetFrustum builds the planes, and every hit test returns
            // G3D_UNKNOW until then.
            this.fovy = 0.0;
            this.ok = false;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="frustum"> Input source. </param>
        public Geo3DFrustum(Geo3DFrustum frustum)
        {
            // The history lists Poss, Vs and Ups are not copied, so a copied frustum starts with
            // an empty save stack.
            this.CopyFrom(frustum);
        }

        /// <summary>
        /// Copy from other input source.
        /// </summary>
        /// <param name="frustum"> Input source. </param>
        public void CopyFrom(Geo3DFrustum frustum)
        {
            this.Plane[0].CopyFrom(frustum.Plane[0]);
            this.Plane[1].CopyFrom(frustum.Plane[1]);
            this.Plane[2].CopyFrom(frustum.Plane[2]);
            this.Plane[3].CopyFrom(frustum.Plane[3]);
            this.Plane[4].CopyFrom(frustum.Plane[4]);
            this.Plane[5].CopyFrom(frustum.Plane[5]);
            this.Pos.CopyFrom(frustum.Pos);
            this.V.CopyFrom(frustum.V);
            this.Up.CopyFrom(frustum.Up);
            this.fovy = frustum.fovy;
            this.aspectRatio = frustum.aspectRatio;
            this.znear = frustum.znear;
            this.zfar = frustum.zfar;
            this.ok = frustum.ok;
            this.Width = frustum.Width;
            this.Height = frustum.Height;
        }

        /// <summary>
        /// Check if is equal.
        /// </summary>
        /// <param name="frustum"> Input point. </param>
        /// <returns> True if is equal, or false. </returns>
        public bool IsEqual(Geo3DFrustum frustum)
        {
            // Width and Height are not compared, even though CopyFrom copies them.
            return (this.Plane[0].IsEqual(frustum.Plane[0])) &&
                   (this.Plane[1].IsEqual(frustum.Plane[1])) &&
                   (this.Plane[2].IsEqual(frustum.Plane[2])) &&
                   (this.Plane[3].IsEqual(frustum.Plane[3])) &&
                   (this.Plane[4].IsEqual(frustum.Plane[4])) &&
                   (this.Plane[5].IsEqual(frustum.Plane[5])) &&
                   (this.Pos.IsEqual(frustum.Pos)) &&
                   (this.V.IsEqual(frustum.V)) &&
                   (this.Up.IsEqual(frustum.Up)) &&
                   (this.fovy == frustum.fovy) &&
                   (this.aspectRatio == frustum.aspectRatio) &&
                   (this.znear == frustum.znear) &&
                   (this.zfar == frustum.zfar) &&
                   (this.ok == frustum.ok) ? true : false;
        }

        /// <summary>
        /// Check if is not equal.
        /// </summary>
        /// <param name="frustum"> Input point. </param>
        /// <returns> True if is not equal, or false. </returns>
        public bool IsNotEqual(Geo3DFrustum frustum) { return !IsEqual(frustum); }

        /// <summary>
        /// Initial perspective with given parameters.
        /// </summary>
        /// <param name="fovy"> In radians. </param>
        /// <param name="aspectRatio"> The tangent of the angle between the X, Y field of view. </param>
        /// <param name="znear"> Distence from the camera position to the near clip plane. </param>
        /// <param name="zfar"> Distence from the camera position to the far clip plane. </param>
        public void InitPerspective(double fovy, double aspectRatio, double znear, double zfar)
        {
            this.fovy = fovy;
            this.aspectRatio = aspectRatio;
            this.znear = znear;
            this.zfar = zfar;
            // Changing the projection makes the old planes stale, so the frustum must be rebuilt
            // with ResetFrustum before tests work again.
            this.ok = false;
        }

        /// <summary>
        /// Reset this frustum.
        /// </summary>
        /// <param name="pos"> Position in this frustum. </param>
        /// <param name="v"> Vector in this frustum. </param>
        /// <param name="up"> Up vector in this frustum. </param>
        public void ResetFrustum(Geo3DPoint pos, Geo3DPoint v, Geo3DPoint up)
        {
            // If fovy is not positive, nothing is rebuilt and ok keeps its previous value.
            if (fovy <= 0.0)
                return;
            // The half sizes scale with distance. For example, fovy of pi/2 gives tanF = 1, so
            // znear 1, zfar 100 and aspectRatio 2 give near half sizes of 1 by 2 and far half
            // sizes of 100 by 200.
            double tanF = Math.Tan(fovy / 2.0);
            double nearHalfH = znear * tanF;
            double nearHalfW = nearHalfH * aspectRatio;
            double farHalfH = zfar * tanF;
            double farHalfW = farHalfH * aspectRatio;
            // v2 is the sideways axis. v and up are used unnormalized, so the corners are only
            // correctly placed when both are unit length and perpendicular.
            Geo3DPoint v2 = v.CrossProduct(up);
            v2.Normalize();
            Geo3DPoint nc = pos.Plus(v.Mul(znear));
            Geo3DPoint fc = pos.Plus(v.Mul(zfar));
            Geo3DPoint ntl = (nc.Plus(up.Mul(nearHalfH))).Sub(v2.Mul(nearHalfW));
            Geo3DPoint ntr = (nc.Plus(up.Mul(nearHalfH))).Plus(v2.Mul(nearHalfW));
            Geo3DPoint nbl = (nc.Sub(up.Mul(nearHalfH))).Sub(v2.Mul(nearHalfW));
            Geo3DPoint nbr = (nc.Sub(up.Mul(nearHalfH))).Plus(v2.Mul(nearHalfW));
            Geo3DPoint ftl = (fc.Plus(up.Mul(farHalfH))).Sub(v2.Mul(farHalfW));
            Geo3DPoint ftr = (fc.Plus(up.Mul(farHalfH))).Plus(v2.Mul(farHalfW));
            Geo3DPoint fbl = (fc.Sub(up.Mul(farHalfH))).Sub(v2.Mul(farHalfW));
            Geo3DPoint fbr = (fc.Sub(up.Mul(farHalfH))).Plus(v2.Mul(farHalfW));

            // The point order of each plane sets its normal direction, and the tests treat
            // negative CaleEquation values as outside. Reordering any triple flips that plane.
            // Planes 0 to 3 are the sides and 4 and 5 are near and far, which is why passing
            // considerDistance as false tests only the first four.
            Plane[0].CopyFrom(ntr, ntl, ftl);// G3DPLANE_TOP
            Plane[1].CopyFrom(nbl, nbr, fbr);// G3DPLANE_BOTTOM
            Plane[2].CopyFrom(ntl, nbl, fbl);// G3DPLANE_LEFT
            Plane[3].CopyFrom(nbr, ntr, fbr);// G3DPLANE_RIGHT
            Plane[4].CopyFrom(ntl, ntr, nbr);// G3DPLANE_NEARP
            Plane[5].CopyFrom(ftr, ftl, fbl);// G3DPLANE_FARP
            Pos.CopyFrom(pos);
            V.CopyFrom(v);
            Up.CopyFrom(up);
            ok = true;
        }

        /// <summary>
        /// Get this frustum.
        /// </summary>
        /// <param name="pos"> Position used for copy this position to. </param>
        /// <param name="v"> Vector used for copy this vector to. </param>
        /// <param name="up"> Up vector of the camera used for copy this Up to. </param>
        /// <returns> True if ok, or false. </returns>
        public bool GetPosture(ref Geo3DPoint pos, ref Geo3DPoint v, ref Geo3DPoint up)
        {
            if (ok)
            {
                pos.CopyFrom(Pos);
                v.CopyFrom(V);
                up.CopyFrom(Up);
            }
            return ok;
        }

        /// <summary>
        /// Save this position, vector and Up vector.
        /// </summary>
        /// <returns> If ok,is true Otherwise false. </returns>
        public bool Save()
        {
            bool b = false;
            if (ok)
            {
                // Copies are pushed so that later changes to Pos, V or Up do not change saved
                // entries.
                Poss.Add(new Geo3DPoint(Pos));
                Vs.Add(new Geo3DPoint(V));
                Ups.Add(new Geo3DPoint(Up));
                b = true;
            }
            return b;
        }

        /// <summary>
        /// Reset the frustum from saved position, vector and up vector.
        /// </summary>
        /// <returns> If ok,is true Otherwise false. </returns>
        public bool Restore()
        {
            bool b = false;
            if (Poss.Count > 0)
            {
                // The three lists are pushed together in Save, so one index serves all of them.
                // Restore works like a stack and pops the newest entry.
                Geo3DPoint pos = Poss[Poss.Count - 1];
                Geo3DPoint v = Vs[Poss.Count - 1];
                Geo3DPoint up = Ups[Poss.Count - 1];
                Poss.RemoveAt(Poss.Count - 1);
                Vs.RemoveAt(Vs.Count - 1);
                Ups.RemoveAt(Ups.Count - 1);
                // ResetFrustum uses the current fovy, aspect ratio and clip distances, not the
                // ones in use at save time.
                ResetFrustum(pos, v, up);
                b = true;
            }
            return b;
        }

        /// <summary>
        /// Intersect with input point.
        /// </summary>
        /// <param name="p"> Input point. </param>
        /// <returns> "Unknow", "Inside", "Outside", "Intersect", "InterSect and Inside", "InterSect and Outside" or "Inside and Outside". </returns>
        public IntersectStatus Intersect(Geo3DPoint p, bool considerDistance = true)
        {
            if (!ok)
                return IntersectStatus.G3D_UNKNOW;

            int l = 0;
            int size = considerDistance ? 6 : 4;
            for (l = 0; l < size; ++l)
            {
                // A point exactly on a plane counts as inside.
                if (Plane[l].CaleEquation(p) < 0)
                    return IntersectStatus.G3D_OUTSIDE;
            }
            return IntersectStatus.G3D_INSIDE;
        }

        /// <summary>
        /// Intersect with input points.
        /// </summary>
        /// <param name="points"> Input points. </param>
        /// <returns> "Unknow", "Inside", "Outside", "Intersect", "InterSect and Inside", "InterSect and Outside" or "Inside and Outside". </returns>
        public IntersectStatus Intersect(List<Geo3DPoint> points, bool considerDistance = true)
        {
            if (!ok)
                return IntersectStatus.G3D_UNKNOW;

            // The result is never G3D_INSIDE. A set that is not rejected is reported as
            // intersecting, even when every point is inside. An empty list counts as outside.
            IntersectStatus result = IntersectStatus.G3D_INTERSECT;

            int l = 0, s = 0;
            int count = (considerDistance) ? 6 : 4;
            for (l = 0; l < count; ++l)
            {
                bool is_outside_this_plane = true;
                for (s = 0; is_outside_this_plane && s < points.Count; ++s)
                {
                    // A plane rejects the set only when no point is strictly in front of it, so
                    // points lying exactly on the plane count as outside it.
                    if (Plane[l].CaleEquation(points[s]) > 0)
                    {
                        is_outside_this_plane = false;
                        break;
                    }
                }
                if (is_outside_this_plane)
                {
                    result = IntersectStatus.G3D_OUTSIDE;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Intersect with input points.
        /// </summary>
        /// <param name="points"> Input points. </param>
        /// <returns> "Unknow", "Inside", "Outside", "Intersect", "InterSect and Inside", "InterSect and Outside" or "Inside and Outside". </returns>
        public IntersectStatus Intersect(Geo3DPoint[] points, bool considerDistance = true)
        {
            if (!ok)
                return IntersectStatus.G3D_UNKNOW;

            IntersectStatus result = IntersectStatus.G3D_INTERSECT;

            int l = 0, s = 0;
            int count = (considerDistance) ? 6 : 4;
            for (l = 0; l < count; ++l)
            {
                bool is_outside_this_plane = true;
                // Every point in the array is read, whatever its length.
                for (s = 0; is_outside_this_plane && s < points.Length; ++s)
                {
                    if (Plane[l].CaleEquation(points[s]) > 0)
                    {
                        is_outside_this_plane = false;
                        break;
                    }
                }
                if (is_outside_this_plane)
                    return IntersectStatus.G3D_OUTSIDE;
            }
            return result;
        }

        /// <summary>
        /// Intersect with sphere.
        /// </summary>
        /// <param name="sphere"> Input sphere. </param>
        /// <returns> "Unknow", "Inside", "Outside", "Intersect", "InterSect and Inside", "InterSect and Outside" or "Inside and Outside". </returns>
        public IntersectStatus Intersect(Geo3DSphere sphere, bool considerDistance = true)
        {
            if (!ok)
                return IntersectStatus.G3D_UNKNOW;

            IntersectStatus result = IntersectStatus.G3D_INSIDE;
            int l = 0;
            double distance;
            int count = (considerDistance) ? 6 : 4;
            for (l = 0; l < count; ++l)
            {
                distance = Plane[l].CaleEquation(sphere.m_Center);
                // The sphere is outside once its center is more than a radius behind any plane. It
                // is intersecting when the center is within a radius of a plane.
                if (distance < -sphere.m_Radius)
                    return IntersectStatus.G3D_OUTSIDE;
                else if (distance < sphere.m_Radius)
                    result = IntersectStatus.G3D_INTERSECT;
            }
            return result;
        }

        /// <summary>
        /// Intersect with 3D Axis-Aligned bounding box.
        /// </summary>
        /// <param name="box"> Input AABB. </param>
        /// <returns> "Unknow", "Inside", "Outside", "Intersect", "InterSect and Inside", "InterSect and Outside" or "Inside and Outside". </returns>
        public IntersectStatus Intersect(Geo3DAABox box, bool considerDistance = true)
        {
            if (!ok)
                return IntersectStatus.G3D_UNKNOW;

            IntersectStatus result = IntersectStatus.G3D_INSIDE;
            int l = 0;
            int count = (considerDistance) ? 6 : 4;
            for (l = 0; l < count; ++l)
            {
                // If the farthest corner along the normal is behind the plane, the whole box is
                // outside. If only the nearest corner is behind it, the box crosses the plane.
                if (Plane[l].CaleEquation(box.GetVertexP(Plane[l].m_Normal)) < 0)
                    return IntersectStatus.G3D_OUTSIDE;
                else if (Plane[l].CaleEquation(box.GetVertexN(Plane[l].m_Normal)) < 0)
                    result = IntersectStatus.G3D_INTERSECT;
            }
            return result;
        }

        /// <summary>
        /// Intersect with 8 input 3D points.
        /// </summary>
        /// <param name="points"> Input points. </param>
        /// <param name="considerDistance"> Whether the near and far planes are tested. </param>
        /// <returns> "Unknow", "Inside", "Outside", "Intersect", "InterSect and Inside", "InterSect and Outside" or "Inside and Outside". </returns>
        public IntersectStatus IntersectBy8Points(Geo3DPoint[] points, bool considerDistance)
        {
            if (!ok)
                return IntersectStatus.G3D_UNKNOW;

            IntersectStatus result = IntersectStatus.G3D_INTERSECT;

            int count = (considerDistance) ? 6 : 4;
            for (int l = 0; l < count; ++l)
            {
                bool isOutsideThisPlane = true;
                for (int s = 0; isOutsideThisPlane && s < 8; ++s)
                {
                    if (Plane[l].CaleEquation(points[s]) > 0)
                        isOutsideThisPlane = false;
                }

                if (isOutsideThisPlane)
                    return IntersectStatus.G3D_OUTSIDE;
            }

            return result;
        }
    }
}
