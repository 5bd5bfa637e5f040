/*
 * Builds a network of nodes joined by polyline links and finds a route through it that passes a
 * list of trip points in order. ShortestPath builds a fresh node and link list for each leg from
 * the network's own lists. BeginShortestPath snaps the leg's two points onto their nearest links
 * and, where needed, splits those links at a new node. DoShortestPath then runs a search ordered
 * by distance, one Forward step at a time, and walks predecessors back from the end node to
 * collect the route's polylines. Node ids equal list positions, so the search arrays are indexed
 * by NID, and link lengths are summed 3D segment lengths.
 */
using System;
using System.Collections.Generic;

namespace WelvaLin.Algorithm
{
    /// <summary>
    /// Represents a network structure.
    /// </summary>
    public class CNetwork
    {
        /// <summary>
        /// Represents the node structure.
        /// </summary> 
        public class CNode
        {
            /// <summary>
            /// Id given by AddNode as the node's position in the list it was added to; the rebuild
            /// in ShortestPath and the arrays in DoShortestPath both index by it.
            /// </summary>
            internal int m_NID;
            internal WelvaLin.Geometry3D.Geo3DPoint m_Pos = new WelvaLin.Geometry3D.Geo3DPoint();
            /// <summary>
            /// Links that touch this node, read by Forward to find neighbours; BeginShortestPath
            /// also edits this list directly when it splits a link.
            /// </summary>
            internal List<CLink> m_Links = new List<CLink>();
            /// <summary>
            /// Parallel to m_Links through AddLink: true where this node is the link's from-node,
            /// false where it is the to-node.
            /// </summary>
            internal List<bool> m_Froms = new List<bool>();

            internal CNode(int nid, double x, double y, double z = 0.0f)
            {
                m_NID = nid;
                m_Pos.x = x;
                m_Pos.y = y;
                m_Pos.z = z;
            }

            /// <summary>
            /// Get the node id
            /// </summary>
            public int NID { get { return m_NID; } }
            /// <summary>
            /// Get x of this node's position.
            /// </summary>
            public double X { get { return m_Pos.x; } }
            /// <summary>
            /// Get y of this node's position.
            /// </summary>
            public double Y { get { return m_Pos.y; } }
            /// <summary>
            /// Get z of this node.
            /// </summary>
            public double Z { get { return m_Pos.z; } }
            /// <summary>
            /// Keeps m_Froms and m_Links the same length by adding to both together.
            /// </summary>
            internal void AddLink(bool isFrom, CLink pLink)
            {
                m_Froms.Add(isFrom);
                m_Links.Add(pLink);
            }

        }
        /// <summary>
        /// Represents the link structure.
        /// </summary> 
        public class CLink
        {
            internal CNode m_From;
            internal CNode m_To;
            internal WelvaLin.Geometry.GeoPolyline m_Polyline;
            /// <summary>
            /// Summed length of the polyline's segments, set when the link is built and reset by
            /// BeginShortestPath after a cut; this is the weight Forward adds up.
            /// </summary>
            internal double m_Distance;

            internal CLink(CNode from, CNode to, WelvaLin.Geometry.GeoPolyline polyline)
            {
                m_From = from;
                m_To = to;
                m_Polyline = polyline;
                m_Distance = 0.0f;
                // Adds the 3D length of each pair of neighbouring points, so a polyline with 0 or
                // 1 points gives a distance of 0; points A, B, C give |AB| + |BC|.
                for (int i = 0; i < m_Polyline.Count - 1; i++)
                {
                    var o1 = new WelvaLin.Geometry3D.Geo3DPoint(m_Polyline[i].x, m_Polyline[i].y, m_Polyline[i].z);
                    var o2 = new WelvaLin.Geometry3D.Geo3DPoint(m_Polyline[i + 1].x, m_Polyline[i + 1].y, m_Polyline[i + 1].z);
                    m_Distance += o1.Distance(o2);
                }
            }

            /// <summary>
            /// Get the distance of this link.
            /// </summary>
            public double Distance { get { return m_Distance; } }
            /// <summary>
            /// Get the polyline of this link.
            /// </summary>
            public WelvaLin.Geometry.GeoPolyline Polyline { get { return new WelvaLin.Geometry.GeoPolyline(m_Polyline); } }
        }

        /// <summary>
        /// Nodes in id order: AddNode gives each node the list count at the time, so m_Nodes[k].NID
        /// is k.
        /// </summary>
        internal List<CNode> m_Nodes = new List<CNode>();
        internal List<CLink> m_Links = new List<CLink>();

        /// <summary>
        /// Create a new CNetwork object
        /// </summary>
        public CNetwork()
        {
        }
        /// <summary>
        /// Clear this network.
        /// </summary>
        public void Reset()
        {
            // Clears both lists; nodes and links made before this keep their own references to
            // each other.
            m_Nodes.Clear();
            m_Links.Clear();
        }

        /// <summary>
        /// Add a node into this network.
        /// </summary>
        /// <param name="x">the x of the new node.</param>
        /// <param name="y">the y of the new node.</param>
        /// <param name="z">the z of the new node.</param>
        /// <returns>return the new added node.</returns>
        public CNode AddNode(double x, double y, double z = 0.0f)
        {
            return AddNode(m_Nodes, x, y, z);
        }
        /// <summary>
        /// Takes the target list so the same code builds both the network's own nodes and the
        /// per-leg lists in ShortestPath; the id is the position the node will take.
        /// </summary>
        internal CNode AddNode(List<CNode> nodes, double x, double y, double z = 0.0f)
        {
            CNode pNode = new CNode(nodes.Count, x, y, z);
            nodes.Add(pNode);
            return pNode;
        }

        /// <summary>
        /// Add a link with from and to nodes into this network. Must add from and to node first.
        /// </summary>
        /// <param name="from">the link's from node.</param>
        /// <param name="to">the link's to node.</param>
        /// <param name="polyline">the link's polyline.</param>
        /// <returns>return the new link.</returns>
        public CLink AddLink(CNode from, CNode to, WelvaLin.Geometry.GeoPolyline polyline)
        {
            return AddLink(m_Links, from, to, polyline);
        }
        /// <summary>
        /// Registers the link at both ends, as from-node and as to-node, before adding it to the
        /// given list, so Forward can reach it from either end.
        /// </summary>
        internal CLink AddLink(List<CLink> links, CNode from, CNode to, WelvaLin.Geometry.GeoPolyline polyline)
        {
            CLink pLink = new CLink(from, to, polyline);
            from.AddLink(true, pLink);
            to.AddLink(false, pLink);
            links.Add(pLink);
            return pLink;
        }

        /// <summary>
        /// Get the boundary of this network.
        /// </summary>
        public WelvaLin.Geometry.GeoBoundary Boundary
        {
            get
            {
                WelvaLin.Geometry.GeoBoundary rb = new WelvaLin.Geometry.GeoBoundary();
                // Starts from the first link's boundary and merges in the rest; with no links the
                // default-constructed boundary is returned.
                for (int i = 0; i < m_Links.Count; i++)
                {
                    var b = m_Links[i].m_Polyline.Boundary;
                    if (i == 0)
                    {
                        rb.CopyFrom(b);
                    }
                    else
                    {
                        rb.Union(b);
                    }
                }
                return rb;
            }
        }

        /// <summary>
        /// Finds the link nearest to each of the leg's two points and gives back a node at each
        /// snapped point in pSNode and pENode. An existing end node is used if the snapped point
        /// lies within Global.PointEqualRange of it. Otherwise the link is cut in two at a new
        /// node. Returns false if no link is found for either point.
        /// </summary>
        internal bool BeginShortestPath(WelvaLin.Geometry.GeoPoint sp, WelvaLin.Geometry.GeoPoint ep, List<CNode> nodes, List<CLink> links, ref CNode pSNode, ref CNode pENode)
        {
            bool r = false;
            WelvaLin.Geometry3D.Geo3DPoint psp = new WelvaLin.Geometry3D.Geo3DPoint(sp.x, sp.y, sp.z);
            WelvaLin.Geometry3D.Geo3DPoint pep = new WelvaLin.Geometry3D.Geo3DPoint(ep.x, ep.y, ep.z);
            WelvaLin.Geometry3D.Geo3DPoint pnspt = new WelvaLin.Geometry3D.Geo3DPoint();
            WelvaLin.Geometry3D.Geo3DPoint pnept = new WelvaLin.Geometry3D.Geo3DPoint();
            // dst and det hold the best distance so far, and idxs and idxe the segment index on
            // the best link; the -1 start makes Get3DNearPoint accept the first segment it tests.
            double dst = 0.0f, det = 0.0f;
            int idxs = -1, idxe = -1;
            CLink plsp = null, plep = null;
            // The distance and index carry across calls, so a later link wins only if it comes
            // closer; at the end plsp is the nearest link overall and idxs is a segment index on
            // that link.
            for (int i = 0; i < links.Count; i++)
            {
                if (Get3DNearPoint(psp, links[i].Polyline, ref pnspt, ref dst, ref idxs))
                {
                    plsp = links[i];
                }
            }
            if (plsp == null)
            {
                return r;
            }
            if (plsp.m_From.m_Pos.Distance(pnspt) < Global.PointEqualRange)
            {
                pSNode = plsp.m_From;
            }
            else if (plsp.m_To.m_Pos.Distance(pnspt) < Global.PointEqualRange)
            {
                pSNode = plsp.m_To;
            }
            else
            {
                // Splitting: a polyline A, B, C, D snapped to P on segment 1 (B to C) gives cl as
                // A, B, P and cl2 as P, C, D.
                pSNode = AddNode(nodes, pnspt.x, pnspt.y, pnspt.z);
                CLink cl = AddLink(links, plsp.m_From, pSNode, plsp.Polyline);
                // Drops every point after the segment's start, idxs, so cl ends at the segment's
                // first point before P is added.
                for (int i = cl.m_Polyline.Count - 1; i > idxs; i--)
                {
                    cl.m_Polyline.Buffer.RemoveAt(i);
                }
                cl.m_Polyline.Buffer.Add(new WelvaLin.Geometry.GeoPoint(pnspt.x, pnspt.y, pnspt.z));
                // The link was measured whole when it was made; it is measured again as cut.
                cl.m_Distance = 0.0f;
                for (int i = 0; i < cl.m_Polyline.Count - 1; i++)
                {
                    cl.m_Distance += (new WelvaLin.Geometry3D.Geo3DPoint(cl.m_Polyline[i].x, cl.m_Polyline[i].y, cl.m_Polyline[i].z)).Distance(new WelvaLin.Geometry3D.Geo3DPoint(cl.m_Polyline[i + 1].x, cl.m_Polyline[i + 1].y, cl.m_Polyline[i + 1].z));
                }
                // cl2 starts from another polyline of the old link and loses points 0 through
                // idxs, so it begins at the segment's second point once P is put in front.
                CLink cl2 = AddLink(links, pSNode, plsp.m_To, plsp.Polyline);
                for (int i = 0; i <= idxs; i++)
                {
                    cl2.m_Polyline.Buffer.RemoveAt(0);
                }
                cl2.m_Polyline.Buffer.Insert(0, new WelvaLin.Geometry.GeoPoint(pnspt.x, pnspt.y, pnspt.z));
                cl2.m_Distance = 0.0f;
                for (int i = 0; i < cl2.m_Polyline.Count - 1; i++)
                {
                    cl2.m_Distance += (new WelvaLin.Geometry3D.Geo3DPoint(cl2.m_Polyline[i].x, cl2.m_Polyline[i].y, cl2.m_Polyline[i].z)).Distance(new WelvaLin.Geometry3D.Geo3DPoint(cl2.m_Polyline[i + 1].x, cl2.m_Polyline[i + 1].y, cl2.m_Polyline[i + 1].z));
                }
                // The new node gets both halves so that Forward can move from it in either
                // direction along the old link.
                pSNode.m_Links.Add(cl);
                pSNode.m_Links.Add(cl2);
                // In each end node of the old link, the old link's entry is swapped for the half
                // that touches that node; the old link itself stays in the links list.
                for (int i = 0; i < plsp.m_From.m_Links.Count; i++)
                {
                    if (plsp.m_From.m_Links[i] == plsp)
                    {
                        plsp.m_From.m_Links.RemoveAt(i);
                        break;
                    }
                }
                plsp.m_From.m_Links.Add(cl);
                for (int i = 0; i < plsp.m_To.m_Links.Count; i++)
                {
                    if (plsp.m_To.m_Links[i] == plsp)
                    {
                        plsp.m_To.m_Links.RemoveAt(i);
                        break;
                    }
                }
                plsp.m_To.m_Links.Add(cl2);
            }
            // Same nearest-link search for the end point, now over the links list that may hold
            // the two halves made above.
            for (int i = 0; i < links.Count; i++)
            {
                if (Get3DNearPoint(pep, links[i].Polyline, ref pnept, ref det, ref idxe))
                {
                    plep = links[i];
                }
            }
            if (plep == null)
            {
                return r;
            }
            // When both points snapped to the same link, the end point is searched again among the
            // links of the start node, so the end node is placed on the half it falls on.
            if (plsp == plep)
            {
                plep = null;
                pnept = new WelvaLin.Geometry3D.Geo3DPoint();
                det = 0.0f;
                idxe = -1;
                for (int i = 0; i < pSNode.m_Links.Count; i++)
                {
                    if (Get3DNearPoint(pep, pSNode.m_Links[i].Polyline, ref pnept, ref det, ref idxe))
                    {
                        plep = pSNode.m_Links[i];
                    }
                }
            }
            // Same rule as for the start: an end node within Global.PointEqualRange is used,
            // otherwise the link is split at a new node, as for the start above.
            if (plep.m_From.m_Pos.Distance(pnept) < Global.PointEqualRange)
            {
                pENode = plep.m_From;
            }
            else if (plep.m_To.m_Pos.Distance(pnept) < Global.PointEqualRange)
            {
                pENode = plep.m_To;
            }
            else
            {
                pENode = AddNode(nodes, pnept.x, pnept.y, pnept.z);
                CLink cl3 = AddLink(links, plep.m_From, pENode, plep.Polyline);
                for (int i = cl3.m_Polyline.Count - 1; i > idxe; i--)
                {
                    cl3.m_Polyline.Buffer.RemoveAt(i);
                }
                cl3.m_Polyline.Buffer.Add(new WelvaLin.Geometry.GeoPoint(pnept.x, pnept.y, pnept.z));
                cl3.m_Distance = 0.0f;
                for (int i = 0; i < cl3.m_Polyline.Count - 1; i++)
                {
                    cl3.m_Distance += (new WelvaLin.Geometry3D.Geo3DPoint(cl3.m_Polyline[i].x, cl3.m_Polyline[i].y, cl3.m_Polyline[i].z)).Distance(new WelvaLin.Geometry3D.Geo3DPoint(cl3.m_Polyline[i + 1].x, cl3.m_Polyline[i + 1].y, cl3.m_Polyline[i + 1].z));
                }
                // Unlike the other three halves, cl4 is built from plep.m_Polyline itself rather
                // than from the Polyline property.
                CLink cl4 = AddLink(links, pENode, plep.m_To, plep.m_Polyline);
                for (int i = 0; i <= idxe; i++)
                {
                    cl4.m_Polyline.Buffer.RemoveAt(0);
                }
                cl4.m_Polyline.Buffer.Insert(0, new WelvaLin.Geometry.GeoPoint(pnept.x, pnept.y, pnept.z));
                cl4.m_Distance = 0.0f;
                for (int i = 0; i < cl4.m_Polyline.Count - 1; i++)
                {
                    cl4.m_Distance += (new WelvaLin.Geometry3D.Geo3DPoint(cl4.m_Polyline[i].x, cl4.m_Polyline[i].y, cl4.m_Polyline[i].z)).Distance(new WelvaLin.Geometry3D.Geo3DPoint(cl4.m_Polyline[i + 1].x, cl4.m_Polyline[i + 1].y, cl4.m_Polyline[i + 1].z));
                }
                pENode.m_Links.Add(cl3);
                pENode.m_Links.Add(cl4);
                for (int i = 0; i < plep.m_From.m_Links.Count; i++)
                {
                    if (plep.m_From.m_Links[i] == plep)
                    {
                        plep.m_From.m_Links.RemoveAt(i);
                        break;
                    }
                }
                plep.m_From.m_Links.Add(cl3);
                for (int i = 0; i < plep.m_To.m_Links.Count; i++)
                {
                    if (plep.m_To.m_Links[i] == plep)
                    {
                        plep.m_To.m_Links.RemoveAt(i);
                        break;
                    }
                }
                plep.m_To.m_Links.Add(cl4);
            }
            r = true;
            return r;
        }

        /// <summary>
        /// Searches from pSNode and appends the polylines of the route to pENode to retPaths after
        /// any earlier legs. Returns false, leaving retPaths unchanged, if pENode was never
        /// reached. The nodes list must be the one the two nodes belong to, because every array is
        /// indexed by NID.
        /// </summary>
        internal bool DoShortestPath(ref List<WelvaLin.Geometry.GeoPolyline> retPaths, bool fastMode,List<CNode> nodes,List<CLink> links, ref CNode pSNode, ref CNode pENode)
        {
            bool r = false;
            // Per-node search state, by NID: the node and link it was reached through, whether it
            // is queued, and its best distance so far, -1 meaning not yet reached.
            List<CNode> arrLastNode = new List<CNode>();
            List<CLink> arrLastLink = new List<CLink>();
            List<bool> arrAdd = new List<bool>();
            List<double> arrDis = new List<double>();
            for (int i = 0; i < nodes.Count; i++)
            {
                arrLastNode.Add(null);
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                arrLastLink.Add(null);
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                arrAdd.Add(false);
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                arrDis.Add(-1);
            }
            List<CNode> meetNodes = new List<CNode>();
            // The queue holds nodes sorted by rising distance; Forward always takes the front, so
            // nearer nodes are taken first.
            meetNodes.Add(pSNode);
            arrAdd[pSNode.NID] = true;
            while (meetNodes.Count > 0)
            {
                Forward(meetNodes, arrLastNode, arrLastLink, arrAdd, arrDis,nodes,links);
                // In fast mode the search stops as soon as the end node has been given any
                // distance, without waiting for the queue to empty.
                if (fastMode && arrDis[pENode.NID] >= 0)
                {
                    break;
                }
            }
            CNode pN = pENode;
            int first = retPaths.Count;
            if (arrDis[pN.NID] >= 0)
            {
                // The walk follows predecessor links back from the end node. Inserting each
                // polyline where this leg begins puts the route in travel order.
                while (pN != null && pN != pSNode)
                {
                    // The walk stops early if a node on the way has no link it was reached
                    // through.
                    if (arrLastLink[pN.NID] == null)
                    {
                        break;
                    }
                    retPaths.Insert(first, arrLastLink[pN.NID].Polyline);
                    pN = arrLastNode[pN.NID];
                }
                r = true;
            }
            if (r)
            {
                List<int> removes = new List<int>();
                // Each polyline is reversed where needed so that it starts where the previous one
                // ended, or at the start node for the first one of this leg; the polylines of
                // earlier legs are left as they are.
                for (int i = first; i < retPaths.Count; i++)
                {
                    WelvaLin.Geometry.GeoPolyline pPL = retPaths[i];
                    // Polylines with fewer than two points, or whose first and last points compare
                    // equal, are marked to be removed from the result.
                    if (pPL.Count < 2)
                    {
                        removes.Add(i);
                        continue;
                    }
                    if (pPL.Buffer[0] == pPL.Buffer[pPL.Count - 1])
                    {
                        removes.Add(i);
                        continue;
                    }
                    if (i == first)
                    {
                        WelvaLin.Geometry3D.Geo3DPoint pnpt = new WelvaLin.Geometry3D.Geo3DPoint(pPL.Buffer[0].x, pPL.Buffer[0].y, pPL.Buffer[0].z);
                        // The first polyline of this leg is reversed if it does not start at the
                        // start node's position.
                        if (pnpt.IsNotEqual(pSNode.m_Pos))
                        {
                            List<WelvaLin.Geometry.GeoPoint> newPts = new List<WelvaLin.Geometry.GeoPoint>();
                            for (int j = pPL.Count - 1; j >= 0; j--)
                            {
                                newPts.Add(pPL.Buffer[j]);
                            }
                            pPL.SetGeoData(newPts);
                        }
                    }
                    else   
                    {
                        WelvaLin.Geometry.GeoPolyline pPLP = retPaths[i - 1];
                        // Each later polyline is compared with the last point of the one before it
                        // and reversed if its first point differs.
                        WelvaLin.Geometry3D.Geo3DPoint pnpp = new WelvaLin.Geometry3D.Geo3DPoint(pPLP.Buffer[pPLP.Count - 1].x, pPLP.Buffer[pPLP.Count - 1].y, pPLP.Buffer[pPLP.Count - 1].z);
                        WelvaLin.Geometry3D.Geo3DPoint pnpt = new WelvaLin.Geometry3D.Geo3DPoint(pPL.Buffer[0].x, pPL.Buffer[0].y, pPL.Buffer[0].z);
                        if (pnpt.IsNotEqual(pnpp))
                        {
                            List<WelvaLin.Geometry.GeoPoint> newPts = new List<WelvaLin.Geometry.GeoPoint>();
                            for (int j = pPL.Count - 1; j >= 0; j--)
                            {
                                newPts.Add(pPL.Buffer[j]);
                            }
                            pPL.SetGeoData(newPts );
                        }
                    }
                }
                // Removing from the highest index down keeps the indices still to be removed
                // valid.
                for (int i = removes.Count - 1; i >= 0; i--)
                {
                    retPaths.RemoveAt(removes[i]);
                }
            }
            return r;
        }

        internal void EndShortestPath()
        {
        }
        /// <summary>
        /// Takes the nearest queued node off the front and relaxes each link it has. A neighbour's
        /// distance is replaced when it was unreached (-1) or the new sum is shorter. The neighbour
        /// is then put back into the queue in distance order by binary search.
        /// </summary>
        internal void Forward(List<CNode> meetNodes, List<CNode> arrLastNode, List<CLink> arrLastLink, List<bool> arrAdd, List<double> arrDis,List<CNode> nodes,List<CLink> links)
        {
            var pN = meetNodes[0];
            meetNodes.RemoveAt(0);
            for (int i = 0; i < pN.m_Links.Count; i++)
            {
                // A link may point either way, so the neighbour is whichever end is not pN.
                CNode k = pN.m_Links[i].m_From;
                if(k==pN)
                {
                    k = pN.m_Links[i].m_To;
                }
                // The node pN was reached from is skipped, so the search does not step straight
                // back along that link.
                if (k == arrLastNode[pN.NID])
                {
                    continue;
                }
                int index1 = pN.NID;
                int index2 = k.NID;
                // The start node keeps distance -1, so it counts as 0 here; its neighbours get
                // just the link's length.
                double noddist = arrDis[index1] < 0 ? 0f : arrDis[index1];

                double newLeftDist = noddist + pN.m_Links[i].Distance;
                if (arrDis[index2] == -1 || newLeftDist < arrDis[index2])
                {
                    arrDis[index2] = newLeftDist;
                    arrLastNode[index2] = pN;
                    arrLastLink[index2] = pN.m_Links[i];

                    // arrAdd stops a node from being queued twice. A queued node whose distance
                    // drops is taken out and queued again at its new place.
                    if (meetNodes.Remove(nodes[index2]))
                        arrAdd[index2] = false;
                    if (!arrAdd[index2])
                    {
                        arrAdd[index2] = true;
                        bool isAdded = false;
                        int ibg = 0;
                        int ied = (meetNodes.Count-1);
                        // An empty queue takes the node directly; else a node no farther than the
                        // front goes first and one no nearer than the back goes last.
                        if (ied < 0)
                        {
                            isAdded = true;
                            meetNodes.Add( nodes[index2]);
                        }
                        else
                        {
                            if (arrDis[index2] <= arrDis[meetNodes[ibg].NID])
                            {
                                isAdded = true;
                                meetNodes.Insert(0, nodes[index2]);
                            }
                            else if (arrDis[index2] >= arrDis[meetNodes[ied].NID])
                            {
                                isAdded = true;
                                meetNodes.Add( nodes[index2]);
                            }
                        }
                        int idxm = 0;
                        // Binary search for the place. With queued distances 2, 5, 9 and a new 7:
                        // idxm is 1 and 7 > 5, so ibg becomes 1. Next the range is 1 to 2, and 7
                        // lies between 5 and 9, so it is inserted at 2, giving 2, 5, 7, 9.
                        while (!isAdded)
                        {
                            idxm = (ibg + ied + 1) / 2;
                            // Once the range is down to two neighbouring places, the new node goes
                            // before ibg, after ied, or between them.
                            if (ied - ibg < 2)
                            {
                                isAdded = true;
                                if (arrDis[index2] <= arrDis[meetNodes[ibg].NID])
                                {
                                    meetNodes.Insert(ibg, nodes[index2]);
                                }
                                else if (arrDis[index2] > arrDis[meetNodes[ied].NID])
                                {
                                    meetNodes.Insert(ied+1,  nodes[index2]);
                                }
                                else
                                {
                                    meetNodes.Insert(ied,  nodes[index2]);
                                }
                            }
                            else if (arrDis[index2] > arrDis[meetNodes[idxm].NID])
                            {
                                ibg = idxm;
                            }
                            else if (arrDis[index2] < arrDis[meetNodes[idxm].NID])
                            {
                                ied = idxm;
                            }
                            else
                            {
                                isAdded = true;
                                meetNodes.Insert(idxm,  nodes[index2]);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Projects point onto each segment of polyline and keeps the closest projection in
        /// retPoint, with its distance and segment index. A negative index makes the first segment
        /// count as the best so far. Returns true only if this polyline came closer than the
        /// distance passed in, which lets callers scan many links with one set of variables.
        /// </summary>
        internal bool Get3DNearPoint(WelvaLin.Geometry3D.Geo3DPoint point, WelvaLin.Geometry.GeoPolyline polyline, ref WelvaLin.Geometry3D.Geo3DPoint retPoint, ref double distance, ref int index)
        {
            bool r = false;
            long iptscount = polyline.Count - 1;
            for (int i = 0; i < iptscount; i++)
            {
                // A projection is only kept when strictly nearer, so on a tie the earlier segment
                // stays.
                WelvaLin.Geometry3D.Geo3DPoint p0 = new WelvaLin.Geometry3D.Geo3DPoint(polyline[i].x, polyline[i].y, polyline[i].z); ;
                WelvaLin.Geometry3D.Geo3DPoint p1 = new WelvaLin.Geometry3D.Geo3DPoint(polyline[i + 1].x, polyline[i + 1].y, polyline[i + 1].z); ;
                WelvaLin.Geometry3D.Geo3DPoint cp = new WelvaLin.Geometry3D.Geo3DLineSeg(p0, p1).ClosestPt(point);
                double dis = point.Distance(cp);
                if (index < 0 || dis < distance)
                {
                    retPoint.CopyFrom( cp);
                    index = i;
                    distance = dis;
                    r = true;
                }
            }

            return r;
        }

        /// <summary>
        /// Perform the shortest path algorithm.
        /// </summary>
        /// <param name="tripPoints">the trip points that need go by order.</param>
        /// <param name="retPaths">return the polyline path for each one-to-one.</param>
        /// <param name="fastMode">set true if need fast mode. The fast mode will stop when found the destination node.</param>
        /// <returns>return true if success.</returns>
        public bool ShortestPath(WelvaLin.Geometry.GeoPoint[] tripPoints, ref List<WelvaLin.Geometry.GeoPolyline> retPaths,  bool fastMode = false)
        {
            bool r = false;
            if (tripPoints == null || tripPoints.Length < 2)
            {
                return r;
            }
            retPaths.Clear();
            for (int i = 0; i < tripPoints.Length - 1; i++)
            {
                // Each leg gets its own node and link lists, so the splits made by
                // BeginShortestPath do not change m_Nodes or m_Links and do not carry over into
                // later legs.
                List<CNode> nodes = new List<CNode>();
                List<CLink> links = new List<CLink>();
                for (int j = 0; j < m_Nodes.Count; j++)
                {
                    AddNode(nodes, m_Nodes[j].X, m_Nodes[j].Y, m_Nodes[j].Z);
                }
                for (int j = 0; j < m_Links.Count; j++)
                {
                    // The new lists line up with the originals by NID, so nodes[k] here stands for
                    // m_Nodes[k].
                    AddLink(links, nodes[m_Links[j].m_From.m_NID], nodes[m_Links[j].m_To.m_NID], m_Links[j].Polyline);
                }
                CNetwork.CNode pSNode = null, pENode = null;
                if (BeginShortestPath(tripPoints[i], tripPoints[i + 1], nodes, links, ref pSNode, ref pENode))
                {
                    bool b = DoShortestPath(ref retPaths, fastMode,nodes,links, ref pSNode, ref pENode);
                    EndShortestPath();
                    if(!b)
                    {
                        retPaths.Clear();
                        break;
                    }
                }
            }
            // True when at least one polyline was collected, including when some legs were
            // skipped.
            r = retPaths.Count > 0;
            return r;
        }
    }
}
