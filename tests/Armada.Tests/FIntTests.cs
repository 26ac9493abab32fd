using System.IO;
using System.Xml.Serialization;
using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    public class FIntTests
    {
        private static void Near(double expected, FInt actual, double tolerance = 0.01)
        {
            Assert.InRange(actual.ToDouble(), expected - tolerance, expected + tolerance);
        }

        [Fact]
        public void ArithmeticMixesWholeNumbersAndFractions()
        {
            FInt a = 2.5;
            Assert.Equal(3.75, (a * 3 / 2).ToDouble());
            Assert.Equal(0.4, (2 / (FInt)5).ToDouble(), 3);
            Assert.Equal(-1.25, (a - 3.75).ToDouble());
            Assert.Equal(0.5, (a % 1).ToDouble());
            Assert.True(a > 2 && a < 3.0 && 2 < a);
            Assert.Equal(8, FInt.Pow(2, 3).ToInt());
            Assert.Equal(0.25, FInt.Pow(2, -2).ToDouble());
            Near(1.41421, FInt.Sqrt(2), 0.001);
            // A negative argument gives zero rather than throwing or producing NaN.
            Assert.Equal(FInt.Zero, FInt.Sqrt(-4));
        }

        [Fact]
        public void TrigonometryFollowsTheUnitCircleInEveryQuadrant()
        {
            Near(1, FInt.Sin(FIntConst.PiOver2));
            Near(0.5, FInt.Sin(FIntConst.PI / 6));
            Near(0.5, FInt.Sin(FIntConst.PI * 5 / 6));
            Near(-0.5, FInt.Sin(FIntConst.PI * 7 / 6));
            Near(-0.5, FInt.Sin(-FIntConst.PI / 6));
            Near(-1, FInt.Cos(FIntConst.PI));
            Near(0.70711, FInt.Cos(FIntConst.PI / 4));

            Near(System.Math.PI * 3 / 4, FInt.Atan2(1, -1));
            Near(-System.Math.PI / 2, FInt.Atan2(-3, 0));
            Near(0.4636, FInt.Atan2(1, 2));
            Near(-System.Math.PI / 2, FInt.WrapAngle(FIntConst.PI * 3 / 2));
        }

        [Fact]
        public void ConversionsKeepRawAndWholeValuesApart()
        {
            // PI's raw value 12868 is π times 4096 rounded (3.14159 × 4096 ≈ 12867.96). With the
            // next line this shows one whole unit is 4096 raw.
            Assert.Equal(12868, FIntConst.PI.RawValue);
            Assert.Equal(3 * 4096, FInt.CreateWithMultiple(3).RawValue);
            // Create takes a raw value, so 4096 raw is 1.0, whereas CreateWithMultiple takes a
            // whole number.
            Assert.Equal(1, FInt.Create(4096).ToInt());
            // The int cast floors, so -1.5 becomes -2, not the -1 a C# double-to-int cast would
            // give.
            Assert.Equal(-2, (int)(FInt)(-1.5));
            Assert.Equal(-2, FInt.Floor(-1.5));
            Assert.Equal(-1, FInt.Ceiling(-1.5));
            // Round takes 2.5 up to 3, not to the even 2 that Math.Round picks by default.
            Assert.Equal(3, FInt.Round(2.5));
            Assert.Equal(-1, FInt.Sign(-0.001));
            float f = (FInt)0.75;
            Assert.Equal(0.75f, f);
        }

        [Fact]
        public void PointsAndNumbersRoundTripThroughText()
        {
            FPoint p = new FPoint(FInt.Create(1), -2.5, FInt.One / 3);
            Assert.Equal(p, FPoint.FromString(p.ToString()));

            XmlSerializer serializer = new XmlSerializer(typeof(FPoint));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, p);
            Assert.Equal(p, (FPoint)serializer.Deserialize(new StringReader(text.ToString())));

            FPoint d = new FPoint(3, 5, 4);
            // NormalizeXZ scales X and Z to unit length, so 3 and 4 become 0.6 and 0.8, and leaves
            // Y at 5.
            d.NormalizeXZ();
            Near(0.6, d.X);
            Near(0.8, d.Z);
            Assert.Equal(5, d.Y.ToInt());
        }
    }
}
