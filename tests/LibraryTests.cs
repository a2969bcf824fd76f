using System;
using System.Runtime.InteropServices;
using LanraVik;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void NumericComparerSortsDigitRunsAsNumbersAndLettersIgnoringCase()
    {
        var names = new[] { "Layer 10", "layer 2", "Layer 1" };
        Array.Sort(names, new NumericComparer());
        Assert.Equal(new[] { "Layer 1", "layer 2", "Layer 10" }, names);
        Assert.Equal(-1, new NumericComparer().Compare(1, "a"));
    }

    [Theory]
    [InlineData(null, null, 0)]
    [InlineData(null, "a", -1)]
    [InlineData("a", null, 1)]
    [InlineData("", "", 0)]
    [InlineData("", "a", -1)]
    [InlineData("a", "", 1)]
    [InlineData("a", "_", 1)]
    [InlineData("_", "a", -1)]
    [InlineData("_a", "_B", -1)]
    [InlineData("a-", "ab", -1)]
    [InlineData("a10", "a9", 1)]
    [InlineData("a1", "ab", -1)]
    [InlineData("a01", "a1", -1)]
    [InlineData("ab", "abc", -1)]
    [InlineData("abc", "ab", 1)]
    [InlineData("Abc", "aBC", 0)]
    public void StringLogicalComparerOrdersByItsRules(string s1, string s2, int expected)
    {
        Assert.Equal(expected, Math.Sign(StringLogicalComparer.Compare(s1, s2)));
    }

    [Theory]
    [InlineData(ZalneriaDatatypeKind.Int32Signed, 65, 32, true, false)]
    [InlineData(ZalneriaDatatypeKind.Int32Unsigned, 64, 32, false, false)]
    [InlineData(ZalneriaDatatypeKind.Int16Signed, 33, 16, true, false)]
    [InlineData(ZalneriaDatatypeKind.Int16Unsigned, 32, 16, false, false)]
    [InlineData(ZalneriaDatatypeKind.Int8Signed, 17, 8, true, false)]
    [InlineData(ZalneriaDatatypeKind.Int8Unsigned, 16, 8, false, false)]
    [InlineData(ZalneriaDatatypeKind.String, 0, 0, false, false)]
    [InlineData(ZalneriaDatatypeKind.Float, 193, 32, true, true)]
    public void DatatypeGoesToItsByteAndBack(ZalneriaDatatypeKind kind, int expectedByte, int bits, bool signed, bool isFloat)
    {
        Assert.Equal(expectedByte, kind.ToDatatype().Datatype);
        var back = new ZalneriaDatatype((byte)expectedByte);
        Assert.Equal(bits, back.NrOfBits);
        Assert.Equal(signed, back.IsSigned);
        Assert.Equal(isFloat, back.IsFloat);
        Assert.Equal(expectedByte | 12, new ZalneriaDatatype(kind, true, true).Datatype);
    }

    [Fact]
    public void AddressRangesAreEqualByTheirFields()
    {
        var range = new AddressRange(3, -1, -1);
        Assert.Equal(1u, range.NrOfChannels);
        Assert.True(range == new AddressRange((ushort)3, 0u, 0u));
        Assert.True(range != new AddressRange(3, 0, 1));
        Assert.False(range == null);
        Assert.True((AddressRange)null == null);
        Assert.False(range.Equals("3"));
        Assert.Contains(new AddressRange((ushort)3, 0u, 0u), new System.Collections.Generic.HashSet<AddressRange> { range });
        Assert.Equal(10u, new AddressRange(1, 5, 14).NrOfChannels);
    }

    [Fact]
    public void WebserverResponseTellsItsStatusCodeAndFlags()
    {
        var response = new ZalneriaWebserverResponse();
        Assert.Equal(200, response.StatusCode);
        Assert.True(response.IsHandled);
        response.Status = "broken";
        Assert.Equal(500, response.StatusCode);

        var empty = new ZalneriaWebserverResponse { Content = null, Header = null };
        Assert.False(empty.IsHandled);
        empty.Status = ZalneriaWebserverResponse.Status_NotFound;
        Assert.True(empty.IsEmpty404);
        Assert.Equal(404, empty.StatusCode);
        Assert.True(ZalneriaWebserverResponse.Empty404.IsEmpty404);
    }

    [Theory]
    [InlineData(ZalneriaDatatypeKind.Int32Signed, -5)]
    [InlineData(ZalneriaDatatypeKind.Int32Unsigned, 7)]
    [InlineData(ZalneriaDatatypeKind.Int16Signed, -300)]
    [InlineData(ZalneriaDatatypeKind.Int16Unsigned, 65000)]
    [InlineData(ZalneriaDatatypeKind.Int8Signed, -5)]
    [InlineData(ZalneriaDatatypeKind.Int8Unsigned, 200)]
    [InlineData(ZalneriaDatatypeKind.String, "Hé 1")]
    [InlineData(ZalneriaDatatypeKind.Float, 1.5f)]
    public void PointerToArrayReadsWhatConvertValueToSendDataByteArrayWrites(ZalneriaDatatypeKind kind, object value)
    {
        var type = kind.ToDatatype();
        byte[] bytes = LocalNodeValue.ConvertValueToSendDataByteArray(type, value);
        int length = type.NrOfBits == 0 ? bytes.Length : type.NrOfBytes;
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, buffer, bytes.Length);
        object[] values = HelperMethods.PointerToArray(length, buffer, type);
        Marshal.FreeHGlobal(buffer);
        Assert.Equal(new[] { value }, values);
    }
}
