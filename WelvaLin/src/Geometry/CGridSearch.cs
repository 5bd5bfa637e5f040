/*
 * Stores line segments in a uniform square grid over a rectangle, so that lookups by area or
 * point, and point-in-region tests, visit only nearby cells. Init sizes the grid, capping it near
 * 10,000 cells, and must run before lines are added. Each added line is cloned and kept once in
 * LineArray under its hash code, and it is also referenced from each cell bucket near it.
 * SearchLine and GetAllLines read these two structures and return copies; Append and CopyFrom feed
 * them from other grids or polygons. CheckPointStatus classifies a point by which side of its
 * nearest line it lies on, and falls back to CheckPointStatusWithArrowLine, which counts crossings
 * along rays to the grid corners. Remove recomputes a line's cells from its stored geometry, so
 * Boundary, CellSize and stored lines must stay unchanged between Add and Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace WelvaLin.Geometry
{
    /// <summary>
    /// GeoMap 封裝的Grid Search

    /// </summary>
    class CGridSearch
    {
        /// <summary>
        /// Grid dimensions set by Init; both are 0 after construction and after Deinit.
        /// </summary>
        protected int Columns;
        protected int Rows;
        /// <summary>
        /// Side length of a square cell in coordinate units; it is also the growth step of the
        /// nearest-line search and the width of the square used by the point SearchLine.
        /// </summary>
        protected double CellSize;
        /// <summary>
        /// Row-major array of Rows × Columns buckets, indexed by row * Columns + column. A bucket
        /// stays null until a line is added to it and is set back to null when its last line is
        /// removed, so every reader checks for null.
        /// </summary>
        protected Dictionary<int, CLineEntity>[] Cell;
        /// <summary>
        /// Rectangle the grid covers; cell (0,0) has its lower-left corner at (west, south).
        /// </summary>
        protected GeoBoundary Boundary = new GeoBoundary();
        /// <summary>
        /// Each stored line appears here exactly once, keyed by the hash code of the stored clone;
        /// that key is the id returned by Add and accepted by Remove(int).
        /// </summary>
        protected Dictionary<int, CLineEntity> LineArray = new Dictionary<int, CLineEntity>();

        /// <summary>
        /// Leaves the grid unsized with no cells, so Init or CopyFrom has to run before lines are
        /// added.
        /// </summary>
        public CGridSearch()
        {
            Columns = Rows = 0;
            Cell = null;
            CellSize = 0.0;
        }

        /// <summary>
        /// Builds a grid with the same boundary and cell size as gridSearch, holding its own entity
        /// objects for each of its lines.
        /// </summary>
        public CGridSearch(CGridSearch gridSearch)
        {
            Columns = Rows = 0;
            Cell = null;
            CellSize = 0.0;
            CopyFrom(gridSearch);
        }

        /// <summary>
        /// Clears the grid through Deinit when the object is collected.
        /// </summary>
        ~CGridSearch()
        {
            Deinit();
        }

        /// <summary>
        /// 複製來源物件

        /// </summary>
        /// <param name="gridSearch">來源物件

        /// </param>
        public void CopyFrom(CGridSearch gridSearch)
        {
            // Drops any current grid and lines before resizing to the source's boundary and cell
            // size.
            Deinit();

            Init(gridSearch.GetBoundary(), gridSearch.GetCellSize());

            // GetAllLines hands back new entities and Add clones them again, so the two grids
            // never hold the same entity instances.
            List<CLineEntity> lineEntityList = new List<CLineEntity>();
            if (gridSearch.GetAllLines(lineEntityList, null) != 0)
            {
                for (int i = 0; i < lineEntityList.Count; i++)
                {
                    Add(lineEntityList[i]);
                }
            }
        }

        /// <summary>
        /// 取得與線段交會的Grid Cell Index
        /// </summary>
        /// <param name="line">成份線段


        /// </param>
        /// <param name="cellIndexs">輸出的交會區網陣列索引


        /// </param>
        /// <returns>傳回交會的區網個數


        /// </returns>
        protected int GetIntersectionCell(GeoLine line, List<int> cellIndexs)
        {
            // The list is cleared here, so callers can reuse one list across calls, as the
            // arrow-line test does.
            cellIndexs.Clear();
            int lstartYIndex;
            int lendYIndex;
            int lstartXIndex;
            int lendXIndex;
            // Cells holding the two endpoints; these can lie outside the grid for endpoints beyond
            // Boundary and are clamped below.
            GetCell(line.From, out lstartYIndex, out lstartXIndex);
            GetCell(line.To, out lendYIndex, out lendXIndex);

            // Clamp both endpoint cells into 0..Rows-1 and 0..Columns-1, so a line that leaves the
            // grid is still tested against the edge cells.
            if (lstartYIndex < 0)
            {
                lstartYIndex = 0;
            }
            if (lstartYIndex >= Rows)
            {
                lstartYIndex = Rows - 1;
            }
            if (lendYIndex < 0)
            {
                lendYIndex = 0;
            }
            if (lendYIndex >= Rows)
            {
                lendYIndex = Rows - 1;
            }

            if (lstartXIndex < 0)
            {
                lstartXIndex = 0;
            }
            if (lstartXIndex >= Columns)
            {
                lstartXIndex = Columns - 1;
            }
            if (lendXIndex < 0)
            {
                lendXIndex = 0;
            }
            if (lendXIndex >= Columns)
            {
                lendXIndex = Columns - 1;
            }

            // Orders the indices so that the loops run from low to high whatever the line's
            // direction; for example, From in column 7 and To in column 3 gives columns 3..7.
            int istartYIndex = lstartYIndex;
            if (istartYIndex > lendYIndex)
                istartYIndex = lendYIndex;

            int iendYIndex = lstartYIndex;
            if (iendYIndex < lendYIndex)
                iendYIndex = lendYIndex;

            int istartXIndex = lstartXIndex;
            if (istartXIndex > lendXIndex)
                istartXIndex = lendXIndex;

            int iendXIndex = lstartXIndex;
            if (iendXIndex < lendXIndex)
                iendXIndex = lendXIndex;

            int YIndex, XIndex;
            GeoPoint p = new GeoPoint();
            // sqrt((2·CellSize/2)²) is simply CellSize. This is larger than half a cell diagonal
            // (about 0.707·CellSize), so a cell the line passes through has its centre within the
            // radius. Neighbouring cells inside the box can pass the test as well.
            double radius = Math.Sqrt(Math.Pow((2 * CellSize / 2.0), 2));
            for (YIndex = istartYIndex; YIndex <= iendYIndex; YIndex++)
            {
                // Centre of cell row YIndex; for example, south 0, CellSize 2 and row 3 give y =
                // 7.
                p.y = Boundary.south + CellSize * YIndex + CellSize / 2.0;
                for (XIndex = istartXIndex; XIndex <= iendXIndex; XIndex++)
                {
                    p.x = Boundary.west + CellSize * XIndex + CellSize / 2.0;

                    if (line.Distance(p) <= radius)
                    {
                        cellIndexs.Add(GetCellIndex(YIndex, XIndex));
                    }
                }
            }
            return cellIndexs.Count;
        }

        /// <summary>
        /// 取得與長方形範圍交會的Grid Cell Index
        /// </summary>
        /// <param name="boundary">指定的長方形範圍

        /// </param>
        /// <param name="cellIndexs">輸出的交會區網陣列索引


        /// </param>
        /// <returns>傳回交會的區網個數


        /// </returns>
        protected int GetIntersectionCell(GeoBoundary boundary, List<int> cellIndexs)
        {
            cellIndexs.Clear();
            int lstartYIndex, lstartXIndex;
            // The lower-left and upper-right corners give the first and last cell on each axis;
            // every cell between them is taken, with no distance test.
            GetCell(new GeoPoint(boundary.west, boundary.south), out lstartYIndex, out lstartXIndex);
            int lendYIndex, lendXIndex;
            GetCell(new GeoPoint(boundary.east, boundary.north), out lendYIndex, out lendXIndex);

            // Clamped like the line version, so a rectangle lying partly or wholly outside the
            // grid still yields the nearest edge cells.
            if (lstartYIndex < 0)
            {
                lstartYIndex = 0;
            }
            if (lstartYIndex >= Rows)
            {
                lstartYIndex = Rows - 1;
            }
            if (lendYIndex < 0)
            {
                lendYIndex = 0;
            }
            if (lendYIndex >= Rows)
            {
                lendYIndex = Rows - 1;
            }
            if (lstartXIndex < 0)
            {
                lstartXIndex = 0;
            }
            if (lstartXIndex >= Columns)
            {
                lstartXIndex = Columns - 1;
            }
            if (lendXIndex < 0)
            {
                lendXIndex = 0;
            }
            if (lendXIndex >= Columns)
            {
                lendXIndex = Columns - 1;
            }

            int YIndex, XIndex;
            for (YIndex = lstartYIndex; YIndex <= lendYIndex; YIndex++)
            {
                for (XIndex = lstartXIndex; XIndex <= lendXIndex; XIndex++)
                {
                    cellIndexs.Add(GetCellIndex(YIndex, XIndex));
                }
            }
            return cellIndexs.Count;
        }

        /// <summary>
        /// Row-major flattening: with 142 columns, row 2 column 5 is 2·142+5 = 289. Any row or
        /// column outside the grid gives -1.
        /// </summary>
        protected int GetCellIndex(int row, int column)
        {
            if ((row >= 0) && (row < Rows))
            {
                if ((column >= 0) && (column < Columns))
                {
                    return (int)(row * Columns + column);
                }
            }
            return -1;
        }

        /// <summary>
        /// 根據座標反算Cell的索引值

        /// </summary>
        /// <param name="p">指定的位置


        /// </param>
        /// <param name="row">反算得到的Row索引

        /// </param>
        /// <param name="column">反算得到的Column索引

        /// </param>
        protected void GetCell(GeoPoint p, out int row, out int column)
        {
            // Keeps the whole part of the offset from the south-west corner in cell units; for
            // example, west 0, CellSize 2 and x = 5 give 2.5, so column 2. Points outside Boundary
            // can give indices below 0 or past the last row or column, which the callers clamp.
            double frow = 0.0;
            double fcolumn = 0.0;
            Utility.Modf((p.x - Boundary.west) / CellSize, ref fcolumn);
            Utility.Modf((p.y - Boundary.south) / CellSize, ref frow);
            column = (int)fcolumn;
            row = (int)frow;
        }

        /// <summary>
        /// Two buckets match when they have the same count and each key of cell1 is also in cell2,
        /// mapped to an entity equal under ==; two empty buckets match.
        /// </summary>
        protected bool IsSame(Dictionary<int, CLineEntity> cell1, Dictionary<int, CLineEntity> cell2)
        {
            if (cell1.Count != cell2.Count)
            {
                return false;
            }
            else if (cell1.Count == 0 && cell2.Count == 0)
            {
                return true;
            }
            else
            {
                bool bResult = true;
                int[] keys = cell1.Keys.ToArray();
                for (int i = 0; (bResult) && (i < keys.Length); i++)
                {
                    CLineEntity item1 = null;
                    if (cell1.TryGetValue(keys[i], out item1))
                    {
                        CLineEntity item2 = null;
                        if (cell2.TryGetValue(keys[i], out item2))
                        {
                            bResult = (item1 == item2);
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                    else
                    {
                        bResult = false;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// 以指定長方形範圍與網路尺寸初始化Grid Search
        /// </summary>
        /// <param name="boundary">指定的長方形範圍

        /// </param>
        /// <param name="cellSize">指定的網路尺寸

        /// </param>
        /// <returns>若成功則傳回真值, 若失敗則傳回假值

        /// </returns>
        public bool Init(GeoBoundary boundary, double cellSize)
        {
            // Discards any previous grid together with its lines; nothing is carried into the new
            // grid.
            Deinit();
            double frow = 0.0;
            double fcolumn = 0.0;
            // The whole part goes to fcolumn, and any fractional remainder rounds it up; for
            // example, width 10 with cellSize 3 gives 3.33, so 4 columns.
            if (Utility.Modf(boundary.Width / cellSize, ref fcolumn) != 0)
            {
                fcolumn++;
            }
            if (Utility.Modf(boundary.Height / cellSize, ref frow) != 0)
            {
                frow++;
            }
            // Caps the grid near 10,000 cells by choosing a square cell whose area is the boundary
            // area divided by 10,000. For example, 1000 × 500 with cellSize 1 would need 500,000
            // cells; sqrt(500,000/10,000) ≈ 7.07 gives 142 × 71 = 10,082 cells, slightly over
            // because both counts round up.
            if ((fcolumn * frow) > 10000.0)
            {
                cellSize = Math.Sqrt((boundary.Width * boundary.Height) / 10000.0);
            }

            // Stored before the counts are recomputed, because GetCell and the cell-centre
            // arithmetic read Boundary and CellSize.
            Boundary.CopyFrom(boundary);
            CellSize = cellSize;

            // Recomputed with the final cell size; the first pass only decided whether that size
            // had to grow.
            if (Utility.Modf(boundary.Width / cellSize, ref fcolumn) != 0)
            {
                fcolumn++;
            }
            if (Utility.Modf(boundary.Height / cellSize, ref frow) != 0)
            {
                frow++;
            }
            Columns = (int)fcolumn;
            Rows = (int)frow;
            // Every bucket starts null; Add creates buckets on demand.
            Cell = new Dictionary<int, CLineEntity>[Rows * Columns];
            return true;
        }

        /// <summary>
        /// 以指定多重多邊形初始化Grid Search
        /// </summary>
        /// <param name="polygonSet">指定的多重多邊形

        /// </param>
        /// <returns>若成功則傳回真值, 若失敗則傳回假值

        /// </returns>
        public bool Init(GeoPolygonSet polygonSet)
        {
            // The requested cell size is the average edge length: the summed ring lengths divided
            // by the total vertex count. For example, lengths totalling 12 over 4 vertices give 3.
            double distance = 0;
            long count = 0;
            if (polygonSet.Bounds.Count != 0)
            {
                for (int i = 0; i < polygonSet.Bounds.Count; i++)
                {
                    distance += polygonSet.Bounds[i].ConvertToPolyline().Length;
                    count += polygonSet.Bounds[i].Count;
                }
            }
            if (polygonSet.Holes.Count != 0)
            {
                for (int i = 0; i < polygonSet.Holes.Count; i++)
                {
                    distance += polygonSet.Holes[i].ConvertToPolyline().Length;
                    count += polygonSet.Holes[i].Count;
                }
            }
            distance /= count;
            GeoBoundary boundary = polygonSet.Boundary;
            boundary.Scale(1.1);
            // Init may still enlarge this size to keep the cell count near 10,000.
            Init(boundary, distance);

            if (polygonSet.Bounds.Count != 0)
            {
                for (int i = 0; i < polygonSet.Bounds.Count; i++)
                {
                    if (polygonSet.Bounds[i].Count > 1)
                    {
                        for (int j = 0; j < polygonSet.Bounds[i].Count; j++)
                        {
                            // n wraps to 0 on the last vertex, which closes the ring. Edges
                            // between equal consecutive vertices are skipped, and rings with fewer
                            // than two vertices add nothing.
                            int n = (j + 1) % polygonSet.Bounds[i].Count;
                            if (polygonSet.Bounds[i][j] != polygonSet.Bounds[i][n])
                            {
                                Add(new CLineEntity(new GeoLine(polygonSet.Bounds[i][j], polygonSet.Bounds[i][n]), NODE_STATUS.NODE_UNKNOWN, NODE_STATUS.NODE_UNKNOWN));
                            }
                        }
                    }
                }
            }

            if (polygonSet.Holes.Count != 0)
            {
                for (int i = 0; i < polygonSet.Holes.Count; i++)
                {
                    if (polygonSet.Holes[i].Count > 1)
                    {
                        for (int j = 0; j < polygonSet.Holes[i].Count; j++)
                        {
                            int n = (j + 1) % polygonSet.Holes[i].Count;
                            if (polygonSet.Holes[i][j] != polygonSet.Holes[i][n])
                            {
                                // Hole edges are stored from vertex n to vertex j, opposite to
                                // bound edges. This matters to CheckPointStatus, where the side of
                                // the nearest line decides inside versus outside.
                                Add(new CLineEntity(new GeoLine(polygonSet.Holes[i][n], polygonSet.Holes[i][j]), NODE_STATUS.NODE_UNKNOWN, NODE_STATUS.NODE_UNKNOWN));
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 解構時呼叫的函式


        /// </summary>
        public void Deinit()
        {
            // Acts only on a grid that Init has sized; on an unsized one it changes nothing.
            if (Cell != null)
            {
                RemoveAll();
                Cell = null;
                Columns = Rows = 0;
                CellSize = 0.0;
                Boundary.SetNULL();
            }
        }

        /// <summary>
        /// 刪除所有線段


        /// </summary>
        public void RemoveAll()
        {
            if (Cell != null)
            {
                // Clears every bucket together with the master list, so no bucket refers to a line
                // that LineArray no longer holds.
                for (int i = 0; i < Rows; i++)
                {
                    for (int j = 0; j < Columns; j++)
                    {
                        int index = GetCellIndex(i, j);
                        Cell[index] = null;
                    }
                }
                LineArray.Clear();
            }
        }

        protected void AddToMap(Dictionary<int, CLineEntity> map, CLineEntity entity)
        {
            // The entity's hash code is the key; if that key already exists, the new entity is not
            // stored and the one already there stays.
            int key = entity.GetHashCode();
            if (map.ContainsKey(key) == false)
            {
                map.Add(key, entity);
            }
        }

        /// <summary>
        /// 增加指定線段
        /// </summary>
        /// <param name="lineEntity">指定的線段

        /// </param>
        /// <returns>返回增加線段索引值

        /// </returns>
        public int Add(CLineEntity lineEntity)
        {
            int lid = 0;
            List<int> cellIndexs = new List<int>();
            // A line that reaches no cell is not stored at all, and 0 is returned.
            if (GetIntersectionCell(lineEntity.Line, cellIndexs) > 0)
            {
                // A copy is stored, so later changes to the caller's object do not reach the grid.
                // The copy is registered once in LineArray and in each cell from
                // GetIntersectionCell.
                CLineEntity lineClone = new CLineEntity(lineEntity);
                AddToMap(LineArray, lineClone);
                for (int i = 0; i < cellIndexs.Count; i++)
                {
                    if (Cell[cellIndexs[i]] == null)
                    {
                        Cell[cellIndexs[i]] = new Dictionary<int, CLineEntity>();
                    }
                    AddToMap(Cell[cellIndexs[i]], lineClone);
                }
                // The id is the clone's hash code, the same key used in LineArray and in the
                // buckets.
                lid = lineClone.GetHashCode();
            }
            return lid;
        }

        /// <summary>
        /// 移除指定的線段
        /// </summary>
        /// <param name="line">指定的線段

        /// </param>
        /// <returns>是否成功

        /// </returns>
        public bool Remove(GeoLine line)
        {
            // Linear scan over all stored lines; the first one whose From and To both match is
            // removed, so a line stored in the opposite direction does not match.
            bool bResult = false;
            int[] keys = LineArray.Keys.ToArray();
            if (keys.Length != 0)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    CLineEntity entity;
                    if (LineArray.TryGetValue(keys[i], out entity))
                    {
                        if (entity.Line.From == line.From && entity.Line.To == line.To)
                        {
                            bResult = Remove(keys[i]);
                            break;
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// 移除指定索引值的線段
        /// </summary>
        /// <param name="id">指定的線段索引值

        /// </param>
        /// <returns>是否成功

        /// </returns>
        public bool Remove(int id)
        {
            bool bResult = false;
            CLineEntity lineEntity;
            if (LineArray.TryGetValue(id, out lineEntity))
            {
                // Buckets are found by recomputing the cells from the stored line. This finds the
                // same buckets as Add only while the line, Boundary and CellSize are unchanged
                // since then.
                List<int> cellIndexs = new List<int>();
                if (GetIntersectionCell(lineEntity.Line, cellIndexs) > 0)
                {
                    for (int i = 0; i < cellIndexs.Count; i++)
                    {
                        if (Cell[cellIndexs[i]] != null)
                        {
                            Cell[cellIndexs[i]].Remove(lineEntity.GetHashCode());
                            // An emptied bucket goes back to null, the state Init leaves it in.
                            if (Cell[cellIndexs[i]].Count == 0)
                            {
                                Cell[cellIndexs[i]] = null;
                            }
                        }
                    }
                }
                LineArray.Remove(id);
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// 取得指定範圍內的所有線段
        /// </summary>
        /// <param name="boundary">指定的搜尋範圍

        /// </param>
        /// <param name="buffer">搜尋到線段的儲存陣列

        /// </param>
        /// <param name="ids">搜尋到線段索引值的儲存陣列

        /// </param>
        /// <returns>取得的線段個數

        /// </returns>
        public int SearchLine(GeoBoundary boundary, List<CLineEntity> buffer, List<int> ids)
        {
            // Both outputs are cleared first; ids may be null when only the lines are wanted.
            buffer.Clear();
            if (ids != null)
            {
                ids.Clear();
            }
            List<int> cellIndexs = new List<int>();
            if (GetIntersectionCell(boundary, cellIndexs) > 0)
            {
                // A line spanning several cells sits in each of them; this dictionary, keyed by
                // id, keeps one entry per line.
                Dictionary<int, CLineEntity> LineEntityList = new Dictionary<int, CLineEntity>();

                for (int i = 0; i < cellIndexs.Count; i++)
                {
                    if (Cell[cellIndexs[i]] != null)
                    {
                        Dictionary<int, CLineEntity> cell = Cell[cellIndexs[i]];
                        int[] keys = cell.OrderBy(o => o.Key).ToDictionary(o => o.Key, p => p.Value).Keys.ToArray();
                        if (keys.Length != 0)
                        {
                            for (int j = 0; j < keys.Length; j++)
                            {
                                CLineEntity item = null;
                                if (cell.TryGetValue(keys[j], out item))
                                {
                                    if (LineEntityList.ContainsKey(keys[j]) == false)
                                    {
                                        LineEntityList.Add(keys[j], item);
                                    }
                                }
                            }
                        }
                    }
                }

                CLineEntity[] items = LineEntityList.Values.ToArray();
                if (items.Length != 0)
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        // Callers receive copies; ids[i] is the id of buffer[i] and can be passed
                        // to Remove(int).
                        buffer.Add(new CLineEntity(items[i]));
                        if (ids != null)
                        {
                            ids.Add(items[i].GetHashCode());
                        }
                    }
                }
            }
            return buffer.Count;
        }

        /// <summary>
        /// 取得指定位置範圍內的所有線段
        /// </summary>
        /// <param name="p">指定的搜尋位置

        /// </param>
        /// <param name="buffer">搜尋到線段的儲存陣列

        /// </param>
        /// <param name="ids">搜尋到線段索引值的儲存陣列

        /// </param>
        /// <returns>取得的線段個數

        /// </returns>
        public long SearchLine(GeoPoint p, List<CLineEntity> buffer, List<int> ids)
        {
            // Searches the one-cell square centred on p, then keeps only lines with an endpoint
            // equal to p, that is, the lines meeting at p.
            GeoBoundary boundary = new GeoBoundary(p.x - CellSize / 2.0, p.y - CellSize / 2.0, p.x + CellSize / 2.0, p.y + CellSize / 2.0);
            if (SearchLine(boundary, buffer, ids) != 0)
            {
                // Walks backwards so that RemoveAt does not shift entries not yet checked, and
                // removes from ids at the same index to keep the two lists parallel.
                for (int i = buffer.Count - 1; i >= 0; i--)
                {
                    if ((buffer[i].Line.From != p) && (buffer[i].Line.To != p))
                    {
                        buffer.RemoveAt(i);
                        if (ids != null)
                        {
                            ids.RemoveAt(i);
                        }
                    }
                }
            }
            return buffer.Count;
        }
        /// <summary>
        /// 以箭號法判斷點的位置
        /// </summary>
        /// <param name="p">指定的位置

        /// </param>
        /// <returns>點的位置屬性

        /// </returns>
        public NODE_STATUS CheckPointStatusWithArrowLine(GeoPoint p, bool canOnBound)
        {
            // A point outside the grid rectangle, or a grid with no lines, is reported outside
            // without further work.
            if (!Boundary.PtInRect(p) || GetSize() == 0)
            {
                return NODE_STATUS.NODE_OUTSIDE;
            }
            NODE_STATUS result = NODE_STATUS.NODE_UNKNOWN;
            List<GeoLine> arrowLineList = new List<GeoLine>();
            List<double> arrowLineLengthList = new List<double>();
            arrowLineList.Add(new GeoLine(p, new GeoPoint(Boundary.west, Boundary.south)));
            arrowLineLengthList.Add(arrowLineList[arrowLineList.Count - 1].Length);
            arrowLineList.Add(new GeoLine(p, new GeoPoint(Boundary.west, Boundary.north)));
            arrowLineLengthList.Add(arrowLineList[arrowLineList.Count - 1].Length);
            arrowLineList.Add(new GeoLine(p, new GeoPoint(Boundary.east, Boundary.north)));
            arrowLineLengthList.Add(arrowLineList[arrowLineList.Count - 1].Length);
            arrowLineList.Add(new GeoLine(p, new GeoPoint(Boundary.east, Boundary.south)));
            arrowLineLengthList.Add(arrowLineList[arrowLineList.Count - 1].Length);

            // The four rays to the corners are sorted shortest first, so the ray through the
            // fewest cells is tried first; the lengths list is swapped in step to stay aligned
            // with the rays.
            int i, j;
            for (i = 0; i < arrowLineLengthList.Count - 1; i++)
            {
                for (j = i + 1; j < arrowLineLengthList.Count; j++)
                {
                    if (arrowLineLengthList[i] > arrowLineLengthList[j])
                    {
                        GeoLine tempLine = arrowLineList[i];
                        arrowLineList[i] = arrowLineList[j];
                        arrowLineList[j] = tempLine;
                        double tempValue = arrowLineLengthList[i];
                        arrowLineLengthList[i] = arrowLineLengthList[j];
                        arrowLineLengthList[j] = tempValue;
                    }
                }
            }

            List<int> cellIndexs = new List<int>();
            Dictionary<int, CLineEntity> LineEntityList = new Dictionary<int, CLineEntity>();
            // Each ray is tried in turn until one gives a decision; if all four stay undecided,
            // NODE_UNKNOWN is returned.
            for (i = 0; result == NODE_STATUS.NODE_UNKNOWN && i < arrowLineList.Count; i++)
            {
                // Crossings through a line's interior count in crossNumber; crossings at a line's
                // end are counted by which side of the ray the line's other end lies on.
                int leftCrossNumber = 0, rightCrossNumber = 0, crossNumber = 0;
                if (GetIntersectionCell(arrowLineList[i], cellIndexs) > 0)
                {
                    // Gathers each line once, even when it occupies several cells along the ray.
                    LineEntityList.Clear();
                    for (j = 0; j < cellIndexs.Count; j++)
                    {
                        if (Cell[cellIndexs[j]] != null)
                        {
                            Dictionary<int, CLineEntity> cell = Cell[cellIndexs[j]];
                            int[] keys = cell.Keys.ToArray();
                            if (keys.Length != 0)
                            {
                                for (int k = 0; k < keys.Length; k++)
                                {
                                    CLineEntity item = null;
                                    if (cell.TryGetValue(keys[k], out item))
                                    {
                                        if (LineEntityList.ContainsKey(keys[k]))
                                        {
                                            LineEntityList[keys[k]] = item;
                                        }
                                        else
                                        {
                                            LineEntityList.Add(keys[k], item);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (LineEntityList.Count != 0)
                    {
                        int[] keys = LineEntityList.Keys.ToArray();
                        GeoPoint crossPoint = new GeoPoint();
                        for (j = 0; result == NODE_STATUS.NODE_UNKNOWN && j < keys.Length; j++)
                        {
                            int key = keys[j];
                            CLineEntity tempLine = LineEntityList[key];
                            // If p lies on a stored line, p is on the region's edge, which is
                            // reported as NODE_IN.
                            if (tempLine.Line.PtInsideLine(p))
                            {
                                result = NODE_STATUS.NODE_IN;
                            }
                            else if (arrowLineList[i].Intersect(tempLine.Line, crossPoint, false) == GEO_STATUS.SKEW_CROSS)
                            {
                                // A crossing exactly at p is also an edge hit and gives NODE_IN,
                                // whether or not canOnBound is set.
                                if (canOnBound && crossPoint == p)
                                {
                                    result = NODE_STATUS.NODE_IN;
                                }
                                else if (crossPoint.x == p.x && crossPoint.y == p.y)
                                {
                                    result = NODE_STATUS.NODE_IN;
                                }
                                else if (crossPoint == tempLine.Line.From)
                                {
                                    // The ray passes through a vertex; recording the side on which
                                    // the edge continues lets the two edges meeting there be
                                    // paired after the loop.
                                    switch (arrowLineList[i].Classify(tempLine.Line.To))
                                    {
                                        case GEO_STATUS.LEFT:
                                            leftCrossNumber++;
                                            break;
                                        case GEO_STATUS.RIGHT:
                                            rightCrossNumber++;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else if (crossPoint == tempLine.Line.To)
                                {
                                    switch (arrowLineList[i].Classify(tempLine.Line.From))
                                    {
                                        case GEO_STATUS.LEFT:
                                            leftCrossNumber++;
                                            break;
                                        case GEO_STATUS.RIGHT:
                                            rightCrossNumber++;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    // Plain crossing through the interior of a line.
                                    crossNumber++;
                                }
                            }
                        }
                    }
                }
                // Vertex hits are used only when their total is even; an odd total leaves the
                // result unknown, and the next ray is tried. Each left/right pair is a real
                // crossing, and leftover same-side hits are touches, so the smaller count is
                // added. For example, edges continuing left and right give 1+1 with min 1, one
                // crossing; two edges continuing left give 2+0 with min 0, no crossing.
                if (result == NODE_STATUS.NODE_UNKNOWN && (leftCrossNumber + rightCrossNumber) % 2 == 0)
                {
                    long crossNumber2 = leftCrossNumber;

                    if (leftCrossNumber > rightCrossNumber)
                    {
                        crossNumber2 = rightCrossNumber;
                    }
                    // Odd crossing parity means inside and even means outside; a ray meeting no
                    // cell has zero crossings and so gives outside.
                    if ((crossNumber + crossNumber2) % 2 == 0)
                    {
                        result = NODE_STATUS.NODE_OUTSIDE;
                    }
                    else
                    {
                        result = NODE_STATUS.NODE_INSIDE;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 判斷點的位置屬性
        /// </summary>
        /// <param name="p">指定的位置

        /// </param>
        /// <param name="canOnBound">可以在線段上

        /// </param>
        /// <returns>點的位置屬性

        /// </returns>
        public NODE_STATUS CheckPointStatus(GeoPoint p, bool canOnBound)
        {
            // Same quick exit as the arrow method. The line-count check also matters to the loop
            // below, which keeps growing until it finds a line.
            if (!Boundary.PtInRect(p) || GetSize() == 0)
            {
                return NODE_STATUS.NODE_OUTSIDE;
            }

            NODE_STATUS result = NODE_STATUS.NODE_UNKNOWN;
            double radius = 0.0;
            GeoBoundary rect = new GeoBoundary();
            List<CLineEntity> lineEntityList = new List<CLineEntity>();
            bool isFound = false;
            bool isSame = false;
            GeoLine tempLine = new GeoLine();
            // Squares of half-width CellSize, 2·CellSize and so on around p are searched until a
            // nearest line within the current radius is known. Lines farther than the radius are
            // ignored even when the square reaches them, since its corners extend beyond the
            // radius.
            do
            {
                radius += CellSize;
                rect = new GeoBoundary(p.x - radius, p.y - radius, p.x + radius, p.y + radius);
                if (SearchLine(rect, lineEntityList, null) > 0)
                {
                    double tempDistance = -1.0;
                    for (int i = 0; i < lineEntityList.Count; i++)
                    {
                        double t;
                        if ((t = lineEntityList[i].Line.Distance(p)) <= radius)
                        {
                            // Tracks the closest line: a strictly closer one clears the tie flag,
                            // and an exact tie with the current best sets it.
                            if ((tempDistance == -1.0) || (t < tempDistance))
                            {
                                tempDistance = t;
                                tempLine.CopyFrom(lineEntityList[i].Line);
                                isSame = false;
                                isFound = true;
                            }
                            else if (t == tempDistance)
                            {
                                isSame = true;
                            }
                        }
                    }
                }
            } while (!isFound && !isSame);

            // A unique nearest line decides the status by the side of it on which p lies; a tie is
            // left to the arrow method, because two equally close lines can disagree.
            if (isFound && !isSame)
            {
                if (tempLine.PtInsideLine(p))
                {
                    result = NODE_STATUS.NODE_IN;
                }
                else
                {
                    // The right side of the nearest line counts as inside and the left as outside,
                    // so the stored direction of each line decides the answer. Init and the
                    // polygon Append methods add hole edges in the opposite direction to bound
                    // edges.
                    switch (tempLine.Classify(p))
                    {
                        case GEO_STATUS.LEFT:
                            result = NODE_STATUS.NODE_OUTSIDE;
                            break;
                        case GEO_STATUS.RIGHT:
                            result = NODE_STATUS.NODE_INSIDE;
                            break;
                        // p is collinear with the line but not inside it: NODE_IN only when
                        // canOnBound is set; otherwise the result is left unknown for the arrow
                        // method.
                        case GEO_STATUS.BETWEEN:
                        case GEO_STATUS.ORIGIN:
                        case GEO_STATUS.DESTINATION:
                            if (canOnBound)
                            {
                                result = NODE_STATUS.NODE_IN;
                            }
                            break;
                    }
                }
            }
            // Ties, lines not found, and collinear cases without canOnBound all fall through to
            // the ray-crossing test.
            if (result == NODE_STATUS.NODE_UNKNOWN)
            {
                result = CheckPointStatusWithArrowLine(p, canOnBound);
            }
            return result;
        }

        /// <summary>
        /// 取得所有線段
        /// </summary>
        /// <param name="buffer">搜尋到線段的儲存陣列

        /// </param>
        /// <param name="ids">搜尋到線段索引值的儲存陣列

        /// </param>
        /// <returns>取得的線段個數

        /// </returns>
        public int GetAllLines(List<CLineEntity> buffer, List<int> ids)
        {
            // Returns copies of all stored lines, with ids parallel to buffer; CopyFrom and Append
            // use this to read another grid.
            if (ids != null)
            {
                ids.Clear();
            }
            buffer.Clear();
            if (LineArray.Count != 0)
            {
                int[] keys = LineArray.OrderBy(o => o.Key).ToDictionary(o => o.Key, p => p.Value).Keys.ToArray();
                if (keys.Length != 0)
                {
                    for (int i = 0; i < keys.Length; i++)
                    {
                        CLineEntity clone = null;
                        if (LineArray.TryGetValue(keys[i], out clone))
                        {
                            buffer.Add(new CLineEntity(clone));
                            if (ids != null)
                            {
                                ids.Add(keys[i]);
                            }
                        }
                    }
                }
            }
            return buffer.Count;
        }

        /// <summary>
        /// 取得線段的個數

        /// </summary>
        /// <returns>線段的個數

        /// </returns>
        public int GetSize()
        {
            return LineArray.Count;
        }

        /// <summary>
        /// 取得第一筆線段並可由網路中移除
        /// </summary>
        /// <param name="lineEntity">搜尋到線段的儲存陣列

        /// </param>
        /// <param name="id">搜尋到線段索引值的儲存陣列

        /// </param>
        /// <param name="needRemove">是否要從網路中移除

        /// </param>
        /// <returns>是否取得成功

        /// </returns>
        public bool GetFirstEntity(out CLineEntity lineEntity, out int id, bool needRemove)
        {
            // Both outputs are reset first, so on a false return lineEntity is null and id is 0.
            id = 0;
            lineEntity = null;
            if (LineArray.Count == 0)
            {
                return false;
            }
            else
            {
                bool result = false;
                // "First" is whichever entry the dictionary enumerates first.
                id = LineArray.First().Key;
                // lineEntity is the stored instance, not a copy. While it stays in the grid,
                // changing its Line would make Remove(id) look in the wrong cells. With needRemove
                // set, the entity leaves the grid but the caller keeps the object.
                if (LineArray.TryGetValue(id, out lineEntity))
                {
                    if (needRemove)
                    {
                        Remove(id);
                    }
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// 取得Grid Search所有線段的距離長方形範圍

        /// </summary>
        /// <returns>Grid Search所有線段的距離長方形範圍

        /// </returns>
        public GeoBoundary GetBoundary()
        {
            // Returns a new boundary object, so a caller cannot alter the grid's own Boundary
            // through it.
            return new GeoBoundary(Boundary);
        }

        /// <summary>
        /// 取得Grid的儲存儲存尺寸

        /// </summary>
        /// <returns>Grid的儲存儲存尺

        /// </returns>
        public double GetCellSize()
        {
            return CellSize;
        }

        /// <summary>
        /// 增加指定CGridSearch物件
        /// </summary>
        /// <param name="gridSearch">指定的CGridSearch物件

        /// </param>
        /// <param name="needInverse">翻轉線段起始點和終止點

        /// </param>
        /// <returns>增加一線段個數

        /// </returns>
        public int Append(CGridSearch gridSearch, bool needInverse)
        {
            // Lines from the other grid are placed using this grid's Boundary and CellSize, with
            // no re-Init.
            List<CLineEntity> LineEntityList = new List<CLineEntity>();
            if (gridSearch.GetAllLines(LineEntityList, null) != 0)
            {
                int i;
                // A single scratch entity is reused for every line because Add stores its own
                // clone.
                CLineEntity tempLine = new CLineEntity();
                for (i = 0; i < LineEntityList.Count; i++)
                {
                    tempLine.CopyFrom(LineEntityList[i]);
                    // Reversing swaps both the endpoints and their node statuses, so each status
                    // stays with its point.
                    if (needInverse)
                    {
                        GeoPoint ppt = tempLine.Line.From;
                        tempLine.Line.From = tempLine.Line.To;
                        tempLine.Line.To = ppt;

                        NODE_STATUS status = tempLine.FromStatus;
                        tempLine.FromStatus = tempLine.ToStatus;
                        tempLine.ToStatus = status;
                    }
                    Add(tempLine);
                }
            }
            // Returns the grid's total line count, not the number of lines just added.
            return GetSize();
        }

        /// <summary>
        /// 增加指定多邊形資料
        /// </summary>
        /// <param name="polygon">指定的多邊形

        /// </param>
        /// <param name="needInverse">翻轉線段的起始位置和終止位置

        /// </param>
        /// <returns>目前Grid Search線段個數

        /// </returns>
        public int Append(GeoPolygon polygon, bool needInverse)
        {
            // Edge j runs to vertex (j + 1) % Count, closing the ring. Unlike Init, this does not
            // skip equal consecutive vertices, and a single-vertex polygon gives an edge from that
            // vertex to itself.
            for (int j = 0; j < polygon.Count; j++)
            {
                CLineEntity polyline = new CLineEntity();
                int n = (j + 1) % polygon.Count;
                if (needInverse)
                {
                    polyline.Line.From.CopyFrom(polygon[n]);
                    polyline.Line.To.CopyFrom(polygon[j]);
                }
                else
                {
                    polyline.Line.From.CopyFrom(polygon[j]);
                    polyline.Line.To.CopyFrom(polygon[n]);
                }
                Add(polyline);
            }
            return GetSize();
        }

        /// <summary>
        /// 增加指定多重多邊形資料
        /// </summary>
        /// <param name="polygonSet">指定的多重多邊形

        /// </param>
        /// <param name="needInverse">翻轉線段的起始位置和終止位置

        /// </param>
        /// <returns>目前Grid Search線段個數

        /// </returns>
        public int Append(GeoPolygonSet polygonSet, bool needInverse)
        {
            if (polygonSet.Bounds.Count != 0)
            {
                for (int i = 0; i < polygonSet.Bounds.Count; i++)
                {
                    Append(polygonSet.Bounds[i], needInverse);
                }
            }
            if (polygonSet.Holes.Count != 0)
            {
                for (int i = 0; i < polygonSet.Holes.Count; i++)
                {
                    // For the same needInverse, holes get the opposite direction to bounds.
                    Append(polygonSet.Holes[i], !needInverse);
                }
            }
            return GetSize();
        }

        /// <summary>
        /// 清除所有Node狀態
        /// </summary>
        public void ClearNodeStatus()
        {
            // Changes the stored entities in place; statuses do not affect which cells a line
            // occupies, so no re-indexing is needed.
            CLineEntity[] items = LineArray.Values.ToArray();
            if (items.Length!=0)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].FromStatus = NODE_STATUS.NODE_UNKNOWN;
                    items[i].ToStatus = NODE_STATUS.NODE_UNKNOWN;
                }
            }
        }

        /// <summary>
        /// 匯出SCR檔案
        /// </summary>
        /// <param name="fileName">指定的檔名

        /// </param>
        /// <returns>是否成功

        /// </returns>
        public bool ExportScr(string fileName)
        {
            bool result = false;
            CScrFile scrFile = new CScrFile();
            // Returns false only when the file cannot be created; an empty grid still produces a
            // file.
            if (scrFile.Create(fileName))
            {
                if (LineArray.Count != 0)
                {
                    string label = "";
                    CLineEntity[] items = LineArray.Values.ToArray();
                    int i;
                    // All line geometry is written first, then each endpoint with a label naming
                    // its node status.
                    for (i = 0; i < items.Length; i++)
                    {
                        scrFile.Export(items[i].Line);
                    }
                    for (i = 0; i < items.Length; i++)
                    {
                        switch (items[i].FromStatus)
                        {
                            case NODE_STATUS.NODE_UNKNOWN:
                                label = "UNKNOWN";
                                break;
                            case NODE_STATUS.NODE_INTERSECTION:
                                label = "INTERSECTION";
                                break;
                            case NODE_STATUS.NODE_IN:
                                label = "IN";
                                break;
                            case NODE_STATUS.NODE_INSIDE:
                                label = "INSIDE";
                                break;
                            case NODE_STATUS.NODE_OUTSIDE:
                                label = "OUTSIDE";
                                break;
                        }
                        scrFile.Export(items[i].Line.From, label, 0.05);

                        switch (items[i].ToStatus)
                        {
                            case NODE_STATUS.NODE_UNKNOWN:
                                label = "UNKNOWN";
                                break;
                            case NODE_STATUS.NODE_INTERSECTION:
                                label = "INTERSECTION";
                                break;
                            case NODE_STATUS.NODE_IN:
                                label = "IN";
                                break;
                            case NODE_STATUS.NODE_INSIDE:
                                label = "INSIDE";
                                break;
                            case NODE_STATUS.NODE_OUTSIDE:
                                label = "OUTSIDE";
                                break;
                        }
                        scrFile.Export(items[i].Line.To, label, 0.05);
                    }
                }
                scrFile.Close();
                result = true;
            }
            return result;
        }
    }
}
