/*
 * Holds an entity definition read from XML: its description, sprites, collision radii, health,
 * flags and events. LoadContent loads the textures and sprites, then files each EventData into one
 * of two lookups. Events that are not named go into an array indexed by their EventType, and named
 * events go into a dictionary keyed by EventName. AddEvent keeps the serialized Events list and
 * both lookups in step, merging scopes into an entry that already exists. The GetEvent overloads
 * only read the lookups, so they find nothing until LoadContent or AddEvent has filled them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class EntityData : BaseData, ICloneable
    {
        public string Description = "";

        [XmlArrayItem("Sprite")]
        public DataList<SpriteData> Sprites = new DataList<SpriteData>();

        public bool Collide = true;
        /// <summary>
        /// These defaults come from the active data set's balance data when the object is
        /// constructed, so DataSet.Active must be set before any EntityData is created; values in
        /// the XML then replace them.
        /// </summary>
        public FInt CollisionRadiusSoft = DataSet.Active.BalanceData.CollisionRadiusSoft;
        public FInt CollisionRadiusHard = DataSet.Active.BalanceData.CollisionRadiusHard;

        public bool CanTarget = true;
        public bool DrawShadow = true;
        public bool Focusable = true;
        public FInt Gravity = DataSet.Active.BalanceData.Gravity;

        [XmlArrayItem("Event")]
        public DataList<EventData> Events = new DataList<EventData>();

        /// <summary>
        /// Holds one slot per EventType that is not named, indexed by the enum's integer value; a
        /// type whose value falls outside the 69 slots would throw IndexOutOfRangeException.
        /// </summary>
        EventData[] _events = new EventData[69];
        Dictionary<string, EventData> _namedEvents = new Dictionary<string, EventData>();

        public virtual bool ObscuresOtherEntities { get { return _obscuresOtherEntities; } set { _obscuresOtherEntities = value; } }
        public virtual bool CanBeStenciled { get { return _canBeStenciled; } set { _canBeStenciled = value; } }

        public DataTexture Texture;
        public DataTexture TintMap;
        public string SkeletonPath;
        public bool BlockVision;
        public bool CanExceedMaxHealth;
        public FInt Health;
        public int HealthBarYOffset;
        public bool Neutral;
        private bool _obscuresOtherEntities;
        private bool _canBeStenciled;

        public string EntitySoundPrefix;
        public string EntityStringPrefix;

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            Texture.LoadContent();
            TintMap.LoadContent();
            for (int i = 0; i < Sprites.Count; ++i)
            {
                Sprites[i].LoadContent(content, graphicsDevice, name + "_sprite" + i, set);
            }

            // Unlike AddEvent, nothing is merged here: a later event of the same type replaces the
            // earlier array slot, and a repeated event name makes Dictionary.Add throw
            // ArgumentException.
            foreach (EventData e in Events)
            {
                if (e.Type == EventType.OnNamedEvent)
                    _namedEvents.Add(e.EventName, e);
                else
                    _events[(int)e.Type] = e;
            }
        }

        public override void LoadPostContent(ContentManager content)
        {
            base.LoadPostContent(content);
        }

        public void AddEvent(EventData e)
        {
            Events.Add(e);

            if (e.Type == EventType.OnNamedEvent)
            {
                // When the name already exists, e's scopes are appended to the stored entry and e
                // itself is kept only in Events; for example, two "OnSpawn" events with one scope
                // each leave one lookup entry holding two scopes.
                if (_namedEvents.ContainsKey(e.EventName))
                {
                    foreach (var s in e.Scopes)
                        _namedEvents[e.EventName].Scopes.Add(s);
                }
                else
                    _namedEvents.Add(e.EventName, e);
            }
            else
            {
                if (_events[(int)e.Type] != null)
                {
                    foreach (var s in e.Scopes)
                        _events[(int)e.Type].Scopes.Add(s);
                }
                else
                    _events[(int)e.Type] = e;
            }
        }

        /// <summary>
        /// Returns null when no event of this type has been loaded or added.
        /// </summary>
        public EventData GetEvent(EventType t)
        {
            return _events[(int)t];
        }

        public bool GetEvent(string namedEvent, out EventData d)
        {
            return _namedEvents.TryGetValue(namedEvent, out d);
        }

        public int GetHealth() { return (int)Health; }

        /// <summary>
        /// The first sprite's texture takes precedence, and Texture is used only when there are no
        /// sprites.
        /// </summary>
        public override DataTexture GetTexture()
        {
            if (Sprites.Count > 0)
            {
                SpriteData sprite = Sprites[0];
                return sprite.Texture;
            }
            return Texture;
        }

        /// <summary>
        /// MemberwiseClone copies references, so the clone shares Sprites, Events, _events and
        /// _namedEvents with the original; calling AddEvent on either one changes both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }


    }
}
