using WelvaLin.Geometry3D;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// 線段。
    /// </summary>
    class CLineEntity
    {
        /// <summary> 線段。 </summary>
        public GeoLine Line = new GeoLine();

        /// <summary> 來源狀態。 </summary>
        public NODE_STATUS FromStatus;

        /// <summary> 目標狀態。 </summary>
        public NODE_STATUS ToStatus;

        /// <summary> 最大 ID 數。 </summary>
        static int m_MaxId = 0;

        /// <summary> 最大 ID 數互斥鎖。 </summary>
        static object m_MaxIdCS = new object();

        /// <summary> ID。 </summary>
        protected readonly int m_HashCode;

        /// <summary>
        /// 建構子。
        /// </summary>
        public CLineEntity()
        {
            this.FromStatus = NODE_STATUS.NODE_UNKNOWN;
            this.ToStatus = NODE_STATUS.NODE_UNKNOWN;
            // Each instance gets a new ID, even copies, so two entities that compare equal still
            // have different hash codes.
            m_HashCode = this.AllocId();
        }

        /// <summary>
        /// 建構子。
        /// </summary>
        /// <param name="line"> 線段。 </param>
        /// <param name="fromStatus"> 來源狀態。 </param>
        /// <param name="toStatus"> 目標狀態。 </param>
        public CLineEntity(GeoLine line, NODE_STATUS fromStatus = NODE_STATUS.NODE_UNKNOWN, NODE_STATUS toStatus = NODE_STATUS.NODE_UNKNOWN)
        {
            this.Line.CopyFrom(line);
            this.FromStatus = fromStatus;
            this.ToStatus = toStatus;
            m_HashCode = this.AllocId();
        }
        /// <summary>
        /// 建構子。
        /// </summary>
        /// <param name="lineEntity"> 來源線段。 </param>
        public CLineEntity(CLineEntity lineEntity)
        {
            this.CopyFrom(lineEntity);
            m_HashCode = this.AllocId();
        }

        /// <summary>
        /// 解構子。
        /// </summary>
        ~CLineEntity()
        {

        }

        /// <summary>
        /// 分配一個 ID。
        /// </summary>
        /// <returns> ID。 </returns>
        private int AllocId()
        {
            int iRet;
            // The lock keeps IDs unique when entities are built on several threads.
            lock (m_MaxIdCS)
            {
                m_MaxId++;
                iRet = m_MaxId;
            }
            return iRet;
        }

        /// <summary>
        /// 複製線段。
        /// </summary>
        /// <param name="lineEntity"> 來源線段。 </param>
        public void CopyFrom(CLineEntity lineEntity)
        {
            // Line is copied, not shared, so a change to one entity's line does not show in
            // the other. This matches the constructor that takes a GeoLine, which copies it.
            this.Line = new GeoLine();
            this.Line.CopyFrom(lineEntity.Line);
            this.FromStatus = lineEntity.FromStatus;
            this.ToStatus = lineEntity.ToStatus;
        }

        /// <summary>
        /// 是否相等。
        /// </summary>
        /// <param name="lineEntity1"> 線段一。 </param>
        /// <param name="lineEntity2"> 線段二。 </param>
        /// <returns> 是否相等。 </returns>
        public static bool operator ==(CLineEntity lineEntity1, CLineEntity lineEntity2)
        {
            // Only x and y of the endpoints are compared. Two nulls are equal; one null is not.
            if (object.ReferenceEquals(lineEntity1, lineEntity2)) return true;
            if (object.ReferenceEquals(lineEntity1, null) || object.ReferenceEquals(lineEntity2, null)) return false;
            return lineEntity1.FromStatus == lineEntity2.FromStatus && lineEntity1.ToStatus == lineEntity2.ToStatus && lineEntity1.Line.From.x == lineEntity2.Line.From.x && lineEntity1.Line.From.y == lineEntity2.Line.From.y && lineEntity1.Line.To.x == lineEntity2.Line.To.x && lineEntity1.Line.To.y == lineEntity2.Line.To.y;
        }

        /// <summary>
        /// 是否不相等。
        /// </summary>
        /// <param name="lineEntity1"> 線段一。 </param>
        /// <param name="lineEntity2"> 線段二。 </param>
        /// <returns> 是否不相等。 </returns>
        public static bool operator !=(CLineEntity lineEntity1, CLineEntity lineEntity2) { return !(lineEntity1 == lineEntity2); }

        /// <summary>
        /// 是否相等。
        /// </summary>
        /// <param name="obj"> 另一個物件。 </param>
        /// <returns> 是否相等。 </returns>
        public override bool Equals(object obj)
        {
            try
            {
                // A wrongly typed obj makes the cast throw, and that is
                // caught and reported as not equal.
                return this == ((CLineEntity)obj);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 取得編號。
        /// </summary>
        /// <returns> 得編號。 </returns>
        public override int GetHashCode() { return m_HashCode; }
    }
}
