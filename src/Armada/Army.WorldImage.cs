/*
 * Turns world grids into arrays of packed colours for image export, one from elevation levels and
 * one from terrain types. Each array holds the map row by row, with index i + j * width, followed
 * by spare rows. A colour key is written backwards from the final element.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using ArmadaData;

namespace Armada
{
    public class WorldImageGen
    {
        // Build an array of values to export as an image
        // The last row of pixels is a horizontal key for terrain variation
        public static int[] GenerateImageElevation(World world)
        {
            Color[] elevationKey = new Color[]
            {
                new Color(0, 0, 0),
                new Color(0, 64, 0),
                new Color(64, 64, 0),
                new Color(0, 128, 0),
                new Color(128, 128, 0),
                new Color(0, 196, 0),
                new Color(196, 196, 0),
                new Color(0, 255, 0),
                new Color(255, 255, 0),
                new Color(255, 255, 255),
            };

            // The array has two rows more than the map, and only the tail of the last row is
            // filled, by the key loop below.
            int[] data = new int[world.Dimensions.X * (world.Dimensions.Z + 2)];

            ArmadaData.Utils.JaggedLoop(world.Dimensions.X, world.Dimensions.Z, (i, j) =>
            {
                int index = i + j * world.Dimensions.X;

                // Elevation indexes the ten-entry key directly, so it must lie from 0 to 9; level
                // 0 packs to black and level 9 to white.
                data[index] = (int)elevationKey[world.GetElevation(i, j)].PackedValue;
            });

            for (int i = 0; i < elevationKey.Length; ++i)
            {
                // Key entry i goes to the i-th element from the end, so the key reads right to
                // left; with a width of 64, entry 0 lands at column 63 of the last row.
                data[data.Length - 1 - i] = (int)elevationKey[i].PackedValue;
            }

            return data;
        }

        public static int[] GenerateImageTerrain(World world)
        {
            Dictionary<int, Color> terrainKey = new Dictionary<int, Color>();

            foreach (var index in world.TerrainDictionary.Keys)
            {
                var data = world.GetTerrainFromIndex(index);

                if (data != null)
                {
                    // A save colour with zero alpha counts as unset, so that terrain gets a
                    // fallback colour with its class in the red channel and alpha 254.
                    if (data.SaveColor.Get().A != 0)
                    {
                        terrainKey.Add(index, data.SaveColor.Get());
                    }
                    else
                    {
                        terrainKey.Add(index, new Color(data.TerrainClass, 0, 0, 254));
                    }
                }
                else
                {
                    terrainKey.Add(index, Color.Black);
                }
            }

            int[] data2 = new int[world.Dimensions.X * (world.Dimensions.Z + 2)];

            ArmadaData.Utils.JaggedLoop(world.Dimensions.X, world.Dimensions.Z, (i, j) =>
            {
                int index = i + j * world.Dimensions.X;

                // Map pixels hold the packed colour for their terrain index, as the key row does.
                data2[index] = (int)terrainKey[world.GetTerrainIndex(world.GetTerrainData(i, j))].PackedValue;
            });

            for (int i = 0; i < terrainKey.Count; ++i)
            {
                // Keys are looked up as 0 to Count-1, so this needs terrain indices that run
                // without gaps from zero.
                data2[data2.Length - 1 - i] = (int)terrainKey[i].PackedValue;
            }

            return data2;
        }
    }
}
