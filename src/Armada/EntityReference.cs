/*
 * Refers to an entity by its integer ID, which is what XML serializes, and caches the resolved
 * instance. Get looks the ID up in a World's EntitiesById on demand; -1 means no entity.
 */
using System.Globalization;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// This struct is a reference to an entity. The entity can be XML serialized.
    /// </summary>
    public struct EntityReference<T> where T : Entity
    {
        [XmlAttribute]
        public int ID;

        /// <summary>
        /// Private, so XmlSerializer ignores it; after loading only ID is set until Get resolves
        /// it.
        /// </summary>
        private T _entity;

        public override string ToString()
        {
            return ID.ToString();
        }

        public void Clear()
        {
            ID = -1;
            _entity = null;
        }

        /// <summary>
        /// If e is not a T, the cache stays null but the ID is still kept.
        /// </summary>
        public EntityReference(Entity e)
        {
            _entity = e as T;
            if (e == null)
            {
                ID = -1;
            }
            else
            {
                ID = e.GetId();
            }
        }

        public void Set(T t)
        {
            ID = t == null ? -1 : t.EntityId;
            _entity = t;
        }

        /// <summary>
        /// A failed lookup leaves the cache null, so the next call tries again. Because this is a
        /// struct, the cache is only kept in the variable Get was called on.
        /// </summary>
        public T Get(World w)
        {
            if (_entity == null)
            {
                if (ID == -1 || w == null)
                {
                    _entity = null;
                }
                else
                {
                    Entity entity;
                    if (w.EntitiesById.TryGetValue(ID, out entity))
                    {
                        _entity = entity as T;
                    }
                }
            }
            return _entity;
        }

        public E Get<E>(World w) where E : Entity
        {
            if (_entity == null)
            {
                if (ID == -1 || w == null)
                {
                    return null;
                }
                Entity entity;
                if (w.EntitiesById.TryGetValue(ID, out entity))
                {
                    _entity = entity as T;
                }
            }
            return _entity as E;
        }

        public class StringConverter : SimpleDictionaryConverter<EntityReference<T>>
        {
            /// <summary>
            /// Parses with the invariant culture and throws on text that is not an integer.
            /// </summary>
            public override EntityReference<T> ConvertFromString(string src)
            {
                int id = int.Parse(src, CultureInfo.InvariantCulture );
                return new EntityReference<T>() { ID = id };
            }
        }
    }
}
