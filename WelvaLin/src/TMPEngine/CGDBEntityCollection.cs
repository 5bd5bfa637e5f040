/*
 * Read-only, index-based view over entities: the constructor copies the given list's references
 * into a private list, so later changes to the caller's list do not show here.
 */
#nullable enable
using System.Collections.Generic;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;

namespace WelvaLin.TMPEngine
{
    public class CGDBEntityCollection
    {
        private readonly List<CGDBEntity> m_Entities = new List<CGDBEntity>();

        internal CGDBEntityCollection(List<CGDBEntity> entities)
        {
            m_Entities.AddRange(entities);
        }

        public CGDBEntity? this[int index]
        {
            get
            {
                CGDBEntity? entity = null;
                // Out-of-range indices, including negatives, return null instead of throwing; for
                // example, index Count gives null.
                if(index < m_Entities.Count && index >= 0) {
                    entity = m_Entities[index];
                }
                return entity;
            }
        }

        public int Count
        {
            get { return m_Entities.Count; }
        }
    }
}
