/*
 * Holds a fixed snapshot of DWG entities: the constructor copies the given list, so later changes
 * to that list do not show here, and lookup never throws.
 */
using WelvaLin.Serialize;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    public class CDWGEntityCollection
    {
        System.Collections.Generic.List<CDWGEntity> m_Entities = new System.Collections.Generic.List<CDWGEntity>();
        internal CDWGEntityCollection(System.Collections.Generic.List<CDWGEntity> entities)
        {
            m_Entities.AddRange(entities);
        }

        public CDWGEntity this[int index]
        {
            get
            {
                CDWGEntity entity = null;
                // With 3 entities, index 3 or -1 returns null instead of throwing.
                if (index < m_Entities.Count && index >= 0)
                    entity = m_Entities[index];

                return entity;
            }
        }

        public int Count
        {
            get
            {
                return m_Entities.Count;
            }
        }
    }
}
