/*
 * Offers grid helpers for jagged arrays and loops. There are builders for jagged arrays and nested
 * loops over exclusive or inclusive index ranges. Others convert between jagged and flat arrays,
 * with a cell's flat index being i + j * width. For circles, InitTemplate builds a boolean square
 * template per radius the first time that radius is asked for, and caches it in static
 * dictionaries. JaggedRadiusLoop, IsWithinGridCircle and GetCirclePoints all read these cached
 * templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData.Entities;

namespace ArmadaData
{
    public class Utils
    {
        /// <summary>
        /// Receives the outer index i and the inner index j.
        /// </summary>
        public delegate void JaggedLoopDelegate(int i, int j);

        /// <summary>
        /// All you have to pass in is the array and the sizes of the two dimensions, it will instantiate
        /// all the objects in the second dimension.
        /// </summary>
        public static void CreateJaggedArray<T>(ref T[][] refArray, int width, int height, bool useNullValues = false) where T : new()
        {
            // The first index runs over width and the second over height, so a cell is
            // refArray[x][y].
            refArray = new T[width][];
            for (int i = 0; i < width; ++i)
            {
                refArray[i] = new T[height];
                for (int j = 0; j < height; j++)
                {
                    if (useNullValues == true)
                    {
                        // default(T) is null for reference types and zero for value types.
                        refArray[i][j] = default(T);
                    }
                    else
                    {
                        // A fresh instance per cell, so no two cells share an object.
                        refArray[i][j] = (T)Activator.CreateInstance(typeof(T));
                    }
                }
            }
        }

        /// <summary>
        /// Creates a jagged array and fills it with initialValue
        /// </summary>
        public static void CreateJaggedArray<T>(ref T[][] refArray, int width, int height, T initialValue) where T : new()
        {
            refArray = new T[width][];
            for (int i = 0; i < width; ++i)
            {
                refArray[i] = new T[height];
                for (int j = 0; j < height; j++)
                {
                    // Every cell gets the same value; for a reference type all cells point at one
                    // object.
                    refArray[i][j] = initialValue;
                }
            }
        }

        public static void JaggedLoop(int maxI, int maxJ, JaggedLoopDelegate lambda)
        {
            // Upper bounds are exclusive, and i is the outer loop.
            for (int i = 0; i < maxI; i++)
            {
                for (int j = 0; j < maxJ; j++)
                {
                    lambda(i, j);
                }
            }
        }

        public static void JaggedLoop(int startI, int startJ, int maxI, int maxJ, JaggedLoopDelegate lambda)
        {
            for (int i = startI; i < maxI; i++)
            {
                for (int j = startJ; j < maxJ; j++)
                {
                    lambda(i, j);
                }
            }
        }

        public static void JaggedLoopLessThanOrEqual(int maxI, int maxJ, JaggedLoopDelegate lambda)
        {
            // Both bounds are inclusive, so (2, 2) makes 9 calls, from (0,0) to (2,2).
            for (int i = 0; i <= maxI; i++)
            {
                for (int j = 0; j <= maxJ; j++)
                {
                    lambda(i, j);
                }
            }
        }

        public static void JaggedLoopLessThanOrEqual(int startI, int startJ, int maxI, int maxJ, JaggedLoopDelegate lambda)
        {
            for (int i = startI; i <= maxI; i++)
            {
                for (int j = startJ; j <= maxJ; j++)
                {
                    lambda(i, j);
                }
            }
        }

        public static void JaggedRadiusLoop(Point2 center, int radius, JaggedLoopDelegate lambda)
        {
            // The template is a square of 2 * radius + 1 cells, built and cached on first use.
            var b = GetCircleTemplate(radius);
            var size = b.Length;
            // Moves the center to the template's top-left corner so template indexes become grid
            // coordinates: radius 1 around (5,5) visits 4 to 6 on each axis.
            center.X -= radius;
            center.Z -= radius;

            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    if (b[i][j])
                    {
                        lambda(i + center.X, j + center.Z);
                    }
                }
            }
        }

        public static float Lerp(float v0, float v1, float t)
        {
            // t of 0 gives v0 and 1 gives v1; Lerp(10, 20, 0.25) is 12.5, and t outside 0..1
            // extrapolates.
            return (1 - t) * v0 + t * v1;
        }

        public static int[] ConvertToSingleDimensionalArray(int[][] array)
        {
            var xDim = array.Length;
            // Every row is taken to have the length of row 0.
            var yDim = array[0].Length;
            var arr = new int[xDim * yDim];
            Utils.JaggedLoop(xDim, yDim, (i, j) =>
            {
                // Column-major order: with xDim 3, cell [2][1] goes to index 5.
                var idx = i + j * xDim;
                arr[idx] = array[i][j];
            });
            return arr;
        }

        public static int[][] ConvertFromSingleDimensionalArray(int[] array, int length1, int length2)
        {
            var arr = new int[length1][];
            // Replaces the array above with a width-by-height one whose cells start at 0.
            Utils.CreateJaggedArray(ref arr, length1, length2);

            for (int i = 0; i < array.Length; i++)
            {
                // The inverse of ConvertToSingleDimensionalArray: index 5 with length1 3 goes back
                // to [2][1]. The input may hold at most length1 * length2 values.
                var x = i % length1;
                var y = i / length1;
                arr[x][y] = array[i];
            }

            return arr;
        }
        
        public static bool IsWithinGridCircle(Point2 circleCenter, Point2 otherPoint, int radius)
        {
            var template = GetCircleTemplate(radius);
            var z = otherPoint.Z - circleCenter.Z;
            var x = otherPoint.X - circleCenter.X;
            // Moves the offset into template indexes, so the center sits at [radius][radius];
            // radius 2 and offset (1,1) read template[3][3].
            var i = radius + x;
            var j = radius + z;
            // Points outside the template's square are never inside.
            if (i < 0 || i >= template.Length) return false;
            if (j < 0 || j >= template[0].Length) return false;
            return template[i][j];
        }

        public static int GridDistBetweenPoints(Point2 gp1, Point2 gp2)
        {
            // Manhattan distance: (0,0) to (3,-2) is 5.
            return Math.Abs(gp2.X - gp1.X) + Math.Abs(gp2.Z - gp1.Z);
        }

        /// <summary>
        /// Returns every cell of the circle template for this radius, placed around the center.
        /// </summary>
        public static List<Point2> GetCirclePoints(Point2 circleCenter, int radius)
        {
            var circlePoints = new List<Point2>();
            // Points come out in template order, outer index first.
            JaggedRadiusLoop(circleCenter, radius, (x, z) => circlePoints.Add(new Point2(x, z)));
            return circlePoints;
        }

        static Dictionary<int, bool[][]> _circleTemplates = new Dictionary<int, bool[][]>();
        /// <summary>
        /// Filled next to the templates with each cell's offset from the center.
        /// </summary>
        static Dictionary<int, Point2[]> _circleLists = new Dictionary<int, Point2[]>();
        static bool[][] GetCircleTemplate(int radius)
        {
            // Built lazily; later calls with the same radius reuse the cached array.
            if (!_circleTemplates.ContainsKey(radius)) InitTemplate(radius);
            return _circleTemplates[radius];
        }
        static void InitTemplate(int radius)
        {
            // The template is a (2 * radius + 1) square so the center cell sits at
            // [radius][radius].
            var size = (radius * 2);
            var template = new bool[size + 1][];
            for (int i = 0; i <= size; i++)
            {
                if (template[i] == null) template[i] = new bool[size + 1];
            }
            if (radius == 0)
            {                
                // Radius 0 is a single filled cell.
                template = new bool[1][];
                template[0] = new bool[1];
                template[0][0] = true;
                var list = new Point2[1];
                _circleTemplates[radius] = template;
                _circleLists[radius] = list;
            }
            else if (radius == 1)
            {
                // Radius 1 fills the whole 3x3 square, corners included.
                var list = new Point2[9];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        template[i][j] = true;
                        list[i + j * 3] = new Point2(i - 1, j - 1);
                    }
                }
                _circleTemplates[radius] = template;
                _circleLists[radius] = list;
            }
            else
            {
                // GetCircle returns a filled quarter-disc with indexes from radius to 2 * radius
                // on both axes, centered at (radius, radius).
                var circle = Utils.GetCircle(radius, radius, radius);
                var list = new Point2[circle.Count() * 4];
                for (int i = 0; i < circle.Count(); i++)
                {
                    var point = circle.ElementAt(i);
                    var oldX = point.X;
                    var oldZ = point.Z;

                    // x and z are offsets from the center; radius - x mirrors an index across it,
                    // e.g. radius 2 and index 4 give 0.
                    var x = oldX - radius;
                    var z = oldZ - radius;
                    // Writing the point and its three mirrors fills all four quadrants from one
                    // quarter.
                    template[oldX][oldZ] = true;
                    template[radius - x][oldZ] = true;
                    template[radius - x][radius - z] = true;
                    template[oldX][radius - z] = true;

                    // The list stores each of the four mirrored points as an offset from the
                    // center.
                    list[i * 4] = new Point2(oldX - radius, oldZ - radius);
                    list[i * 4 + 1] = new Point2(-x, oldZ - radius);
                    list[i * 4 + 2] = new Point2(-x, -z);
                    list[i * 4 + 3] = new Point2(oldX - radius, -z);
                }

                _circleTemplates[radius] = template;
                _circleLists[radius] = list;
            }
        }

        /// <summary>
        /// Bresenham's algorithm
        /// https://stackoverflow.com/questions/1022178/how-can-i-make-my-own-2d-circle-collision-in-c-sharp
        /// http://rosettacode.org/wiki/Bitmap/Midpoint_circle_algorithm
        /// </summary>
        static IEnumerable<Point2> GetCircle(int x0, int y0, int radius)
        {
            int x = radius;
            int y = 0;
            int decisionOver2 = 1 - x;   // Decision criterion divided by 2 evaluated at x=r, y=0
            var result = new List<Point2>();

            while (x >= y)
            {
                // Each step fills a vertical column between a point and its mirror across y0, so
                // the result is a filled disc and not just an outline.
                result.AddRange(VerticalFill(x + x0, -y + y0, y + y0));
                result.AddRange(VerticalFill(-x + x0, -y + y0, y + y0));
                result.AddRange(VerticalFill(y + x0, -x + y0, x + y0));
                result.AddRange(VerticalFill(-y + x0, -x + y0, x + y0));

                y++;
                if (decisionOver2 <= 0)
                {
                    decisionOver2 += 2 * y + 1;   // Change in decision criterion for y -> y+1
                }
                else
                {
                    x--;
                    decisionOver2 += 2 * (y - x) + 1;   // Change for y -> y+1, x -> x-1
                }
            }
            // Keeps only one quarter, X >= x0 and Z >= y0, which InitTemplate then mirrors; cells
            // may appear more than once.
            return result.Where(p => p.X >= x0 && p.Z >= y0);
        }

        static void DebugOutputCircle(int radius)
        {
            var template = GetCircleTemplate(radius);
            for (var i = 0; i < template.Length; i++)
            {
                // Prints one line per first index, T for a filled cell and F for an empty one.
                string s = "";
                for (var j = 0; j < template[i].Length; j++)
                {
                    s += template[i][j] ? "T " : "F ";
                }
                System.Console.WriteLine(s);
            }
        }

        static List<Point2> VerticalFill(int x, int y0, int y1)
        {
            // Swapping lets callers pass the two ends in either order.
            if (y0 > y1)
            {
                var temp = y1;
                y1 = y0;
                y0 = temp;
            }

            var reps = y1 - y0;
            var ret = new List<Point2>();
            // Both ends are included: x 3 from 5 down to 2 gives (3,2) through (3,5), four points.
            for (int i = 0; i <= reps; i++)
            {
                ret.Add(new Point2(x, y0 + i));
            }
            return ret;
        }
    }
}
