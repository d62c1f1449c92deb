using cymeRo.Base;
using cymeRo.Base.Helpers;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class PropertyTests
    {
        static readonly RangeProperty Range = new RangeProperty("range", 20, 10, 30, 5);
        static readonly EnumerationProperty Enumeration = new EnumerationProperty("enum", 1, new object[] { 1, 2, 3 }, new[] { "one", "two", "three" });
        static readonly BooleanProperty Boolean = new BooleanProperty("bool", false);

        public static TheoryData<IProperty, object, bool, string> Cases => new TheoryData<IProperty, object, bool, string>
        {
            { Range, 20, true, "20" },
            { Range, "15", true, "15" },
            { Range, 22, false, "22" },
            { Range, 35, false, "35" },
            { Range, "abc", false, "0" },
            { Range, 1e12, false, "0" },
            { Enumeration, 2, true, "two" },
            { Enumeration, 4, false, "4" },
            { Enumeration, null, false, "" },
            { Boolean, true, true, "True" },
            { Boolean, "False", true, "False" },
            { Boolean, "maybe", false, "maybe" },
            { Boolean, null, true, "False" },
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void PropertiesCheckAndFormatValues(IProperty property, object value, bool correct, string text)
        {
            Assert.Equal(correct, property.IsValueCorrect(value));
            Assert.Equal(text, property.FormatValue(value));
        }

        [Fact]
        public void TryCastValueConvertsStoredText()
        {
            Assert.True(RangeProperty.TryCastValue("25", out var number));
            Assert.Equal(25, number);
            Assert.True(BooleanProperty.TryCastValue("True", out var flag));
            Assert.True(flag);
            Assert.False(BooleanProperty.TryCastValue(new object(), out _));
        }
    }
}
