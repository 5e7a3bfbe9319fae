/*
 * Exercises the singularity_op attribute on XML set and setattribute patches: each test builds a
 * small entity_class document and applies one patch through XmlPatchMethods with the mod from
 * Game.LoadMod(). It then checks the resulting attribute text and the comments left on the
 * element. A valid op computes from the attribute's existing value and records the mod's name in a
 * comment. A malformed op falls back to the patch's plain text, and an op that changes nothing
 * restores the original.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Singularity.Example;
using Xunit;

namespace Singularity.Tests
{
    public class XmlPatchTests
    {
        private const string ValueXPath = "/entity_class/property[@name='Health']/@value";

        /// <summary>
        /// A null value leaves out the value attribute entirely, because LINQ to XML skips null
        /// content; extra content such as existing comments becomes children of the element.
        /// </summary>
        private static XElement Property(string name, string value, params object[] content)
        {
            return new XElement("property", new XAttribute("name", name), value == null ? null : new XAttribute("value", value), content);
        }

        /// <summary>
        /// The patch body "99" is the plain set value, so it shows up wherever an op is not
        /// applied.
        /// </summary>
        private static XElement Set(string op)
        {
            return new XElement("set", new XAttribute("xpath", ValueXPath), new XAttribute("singularity_op", op), "99");
        }

        /// <summary>
        /// Returns the same element it was given, now changed in place by the patch.
        /// </summary>
        private static XElement RunSet(XElement property, XElement patch)
        {
            new Scene();
            var target = new XmlFile(new XDocument(new XElement("entity_class", new XAttribute("name", "wolf"), property)));
            XmlPatchMethods.SetByXPath(target, ValueXPath, patch, new XmlFile(new XDocument(patch)), Game.LoadMod());
            return property;
        }

        /// <summary>
        /// Reads only the element's direct child comments.
        /// </summary>
        private static string[] Comments(XElement element)
        {
            return element.Nodes().OfType<XComment>().Select(comment => comment.Value).ToArray();
        }

        /// <summary>
        /// Integer ops round the result: 10×1.25=12.5 gives 12 and 14/4=3.5 gives 4, so halves go
        /// to the even integer, and √10≈3.16 gives 3. Comma lists are computed item by item with
        /// spaces trimmed, and non-numeric items pass through unchanged. Op names ignore case and
        /// surrounding spaces.
        /// </summary>
        [Theory]
        [InlineData("10", "addInt(3)", "13")]
        [InlineData("10", "addFloat(0.5)", "10.5")]
        [InlineData("10", "subtractInt(4)", "6")]
        [InlineData("10", "subtractFloat(0.25)", "9.75")]
        [InlineData("10", "multiplyInt(1.25)", "12")]
        [InlineData("10", "multiplyFloat(0.25)", "2.5")]
        [InlineData("10", "divideInt(4)", "2")]
        [InlineData("14", "divideInt(4)", "4")]
        [InlineData("10", "divideFloat(4)", "2.5")]
        [InlineData("10", "exponentiateInt(0.5)", "3")]
        [InlineData("10", "exponentiateFloat(2)", "100")]
        [InlineData("10", "clampInt(0, 7.5)", "8")]
        [InlineData("10", "clampFloat(0, 7.5)", "7.5")]
        [InlineData("10, abc,4", "multiplyInt(2)", "20,abc,8")]
        [InlineData("10", " MultiplyINT( 2 ) ", "20")]
        public void SetWithAnOpWritesTheComputedValueAndACommentNamingTheMod(string original, string op, string expected)
        {
            XElement property = RunSet(Property("Health", original), Set(op));

            Assert.Equal(expected, property.GetAttribute("value"));
            Assert.Equal(new[] { $"Attribute \"value\" replaced by: \"{Game.LoadMod().Name}\"" }, Comments(property));
        }

        [Fact]
        public void SetWithAnOpReadsAndWritesDotDecimalsWhateverTheCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Cloning the invariant culture and swapping its separators gives a culture whose
            // decimal comma would collide with the list separator.
            var commaDecimals = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaDecimals.NumberFormat.NumberDecimalSeparator = ",";
            commaDecimals.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = commaDecimals;
            try
            {
                // "3,10" is still read as the two items 3 and 10, and 1.5 is written with a dot.
                Assert.Equal("1.5,5", RunSet(Property("Health", "3,10"), Set("multiplyFloat(0.5)")).GetAttribute("value"));
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leak the culture into other
                // tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Each case is bad syntax, an unknown op name, a non-numeric argument or the wrong
        /// argument count.
        /// </summary>
        [Theory]
        [InlineData("multiplyInt 2")]
        [InlineData("multiplyInt((2))")]
        [InlineData("squareInt(2)")]
        [InlineData("multiplyInt(abc)")]
        [InlineData("clampInt(0, 5, 10)")]
        [InlineData("clampInt(5)")]
        public void SetWithAMalformedUnknownOrUnparsableOpLeavesThePlainSetStanding(string op)
        {
            XElement property = RunSet(Property("Health", "10"), Set(op));

            Assert.Equal("99", property.GetAttribute("value"));
            Assert.Empty(Comments(property));
        }

        [Theory]
        [InlineData("abc", "multiplyInt(2)")]
        [InlineData("10", "addInt(0)")]
        public void SetWithAnOpThatLeavesTheTextUnchangedRestoresTheOriginalAndRemovesTheComment(string original, string op)
        {
            // A comment from another mod should disappear once the op turns out to change nothing.
            var oldComment = new XComment("Attribute \"value\" replaced by: \"Other\"");

            XElement property = RunSet(Property("Health", original, oldComment), Set(op));

            Assert.Equal(original, property.GetAttribute("value"));
            Assert.Empty(Comments(property));
        }

        [Fact]
        public void SetAttributeWithAnOpComputesOnlyOnMatchedElementsThatCarryTheNamedAttribute()
        {
            new Scene();
            XElement health = Property("Health", "100");
            XElement damage = Property("HandDamage", "abc", new XComment("Attribute \"value\" added/overwritten by: \"Other\""));
            XElement tags = Property("Tags", null);
            var target = new XmlFile(new XDocument(new XElement("entity_class", health, damage, tags)));
            var patch = new XElement("setattribute", new XAttribute("xpath", "/entity_class/property"), new XAttribute("name", "value"),
                new XAttribute("singularity_op", "multiplyInt(2)"), "99");

            XmlPatchMethods.SetAttributeByXPath(target, "/entity_class/property", patch, new XmlFile(new XDocument(patch)), Game.LoadMod());

            Assert.Equal("200", health.GetAttribute("value"));
            Assert.Equal(new[] { $"Attribute \"value\" added/overwritten by: \"{Game.LoadMod().Name}\"" }, Comments(health));
            Assert.Equal("abc", damage.GetAttribute("value"));
            Assert.Empty(Comments(damage));
            Assert.Equal("99", tags.GetAttribute("value"));
            Assert.Empty(Comments(tags));
        }
    }
}
