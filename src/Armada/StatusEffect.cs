/*
 * Status effects carried by a gameplay entity, each holding its data, remaining duration, value,
 * icon fade-in time and particle emitters. The nested Collection keeps every effect twice: in a
 * flat serialized list and in a dictionary grouped by data, which is prefilled with an empty list
 * for each effect in the active data set so that it can be indexed directly. Add chooses between
 * capping healing, stacking and refreshing, and Update counts durations down and drops expired
 * effects.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace Armada
{
	public class StatusEffect
	{
		[XmlElement("Data")]
		public DataReference<StatusEffectData> _data;
		[XmlIgnore]
		public StatusEffectData Data
		{
			get
			{
				return _data.Data; 
			}
			set
			{
				_data = new DataReference<StatusEffectData>(value);
			}
		}
		public FInt Duration;
		public FInt Value;
		public float VizFadeInTime;

		public List<ParticleEmitter> EffectParticles;

		public StatusEffect() {}

		public class Collection
		{
			private GameplayEntity _entity;

			public Collection()
			{
				foreach (var d in DataSet.Active.GetAllData<StatusEffectData>())
				{
					Effects.Add(d, new List<StatusEffect>());
				}
			}

			[XmlIgnore]
			public Dictionary<StatusEffectData, List<StatusEffect>> Effects = new Dictionary<StatusEffectData, List<StatusEffect>>();

			[XmlElement("ActiveEffects")]
			public List<StatusEffect> _effects = new List<StatusEffect>();

			public void PostLoad( GameplayEntity entity )
			{
				_entity = entity;
			}

			public List<StatusEffect> GetEffects()
			{
				return _effects;
			}

			public bool HasEffect( StatusEffectData data )
			{
				return GetEffectCount( data ) > 0;
			}

			public int DistinctEffects()
			{
				int effectCount = 0;
				foreach ( var kvp in Effects )
				{
					if ( kvp.Value.Count > 0 )
						++effectCount;
				}
				return effectCount;
			}

			public int GetEffectCount( StatusEffectData data )
			{
				List<StatusEffect> effects;
				if ( Effects.TryGetValue( data, out effects ) )
				{
					return effects.Count;
				}
				return 0;
			}

			public void Add( Buildable me, StatusEffectData data, FInt duration, FInt value )
			{
				
						if ( me == null )
				return;
				//Capped healing!
				if ( data == DataSet.Active.Healing && Effects[data].Count >= me.GetMaxHeals() )
				{
					StatusEffect minHealingEffect = Effects[ data ][0];
					foreach ( var se in Effects[ data ] )
					{
						if ( se.Duration < minHealingEffect.Duration )
						{
							minHealingEffect = se;
						}
					}

					minHealingEffect.Duration += duration;
				}
				else if ( data.CanStack || !HasEffect( data ) )
				{
					// A stacking effect, or the first of its kind, gets a new instance with
					// particles attached to the entity and is recorded in both structures before
					// OnStatusAdded fires.
					List<ParticleEmitter> effectParticles = new List<ParticleEmitter>();

					if ( data.Particles.Data != null )
				effectParticles = me.World.Particles.CreateSystem( data.Particles.Data, me.GetCenterMass().ToVector3(), 0, 0, null, Vector3.Zero, me, true, false );

					var newEffect = new StatusEffect {
						Data = data,
						Duration = duration,
						EffectParticles = effectParticles,
						VizFadeInTime = data.IconFadeInTime,
						Value = value
					};
					Effects[ data ].Add( newEffect );
					_effects.Add( newEffect );

					me.OnStatusAdded( data );
				}
				else
				{
					// A non-stacking effect that is already present is refreshed: its duration is
					// replaced rather than extended, and its value becomes the larger of the old
					// and new values.
					StatusEffect statScaling = Effects[ data ][ 0 ];
					statScaling.Duration = duration;
					statScaling.Value = FInt.Max( value, statScaling.Value );
				}
			}

			public float GetVizFadeInTime( StatusEffectData data )
			{
				if ( !HasEffect( data ) ) { return 0; }
				if ( data == DataSet.Active.Stim ) { return 0; }

				// The smallest remaining fade-in among the instances wins.
				float fadeTime = float.MaxValue;
				foreach ( var fx in Effects[ data ] )
				{
					fadeTime = MathHelper.Min( fadeTime, fx.VizFadeInTime );
				}

				return fadeTime;
			}

			public void RemoveAll( StatusEffectData data, Buildable entity )
			{
				// Unlike Update, this calls OnStatusRemoved once for each removed instance.
				foreach ( var ep in Effects[ data ] )
				{
					_entity.World.Particles.RemoveEmitters( ep.EffectParticles );
					_effects.Remove( ep );

					entity.OnStatusRemoved( ep.Data );
				}
				Effects[ data ].Clear();
			}

			public void Clear( Buildable entity )
			{
				foreach ( var kvp in Effects )
				{
					RemoveAll( kvp.Key, entity );
				}

				_effects.Clear();
			}

			public void Update( FInt elapsedTime, Buildable entity )
			{
				for ( int i = 0; i < _effects.Count; ++i )
				{
					StatusEffect effect = _effects[ i ];

					// Duration stops at zero, while VizFadeInTime keeps falling below zero.
					effect.Duration = FInt.Max( 0, effect.Duration - elapsedTime );
					effect.VizFadeInTime -= (float)elapsedTime;

					if ( effect.Duration <= 0 )
					{
						foreach ( var ep in effect.EffectParticles )
						{
							ep.RemoveFlag = true;
						}

						_effects.Remove( effect );
						Effects[ effect.Data ].Remove( effect );

						// The owner hears of a removal only once no instance of that effect
						// remains.
						if ( Effects[ effect.Data ].Count == 0 )
						{
							entity.OnStatusRemoved( effect.Data );
						}

						// Stepping i back keeps the loop on the element that shifted into the
						// removed slot.
						--i;
					}
				}
			}

			public void Add(StatusEffect obj) 
			{
				// This adds to both structures without particles or OnStatusAdded, and the
				// dictionary must already hold a list for the effect's data.
				Effects[obj.Data].Add(obj);
				_effects.Add(obj);
			}

			public void Add(object obj) 
			{
				StatusEffect mod = obj as StatusEffect;
				if(mod != null)
					Add(mod);
			}
		}
	}
}
