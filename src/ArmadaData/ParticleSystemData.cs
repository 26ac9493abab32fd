/*
 * Groups the emitters of one particle effect. LoadContent sets DisplayName to the internal name
 * and loads each emitter under a name with an index suffix, for example "smoke_emitter0",
 * "smoke_emitter1" and "smoke_emitter0_particle" for a system named "smoke". After loading an
 * emitter it links that emitter back to this system.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class ParticleSystemData : BaseData
    {
        public bool RevealVisualization;

        [XmlArrayItem("Emitter")]
        public DataList<ParticleEmitterData> Emitters;

        public static ParticleSystemData GetData(string dataName)
        {
            return DataSet.Active.GetData<ParticleSystemData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            DisplayName = _name;

            int i = 0;
            foreach (ParticleEmitterData e in Emitters)
            {
                e.LoadContent(content, graphicsDevice, name + "_emitter" + (i++), set);
                e.ParentData = this;
            }
        }
    }
}
