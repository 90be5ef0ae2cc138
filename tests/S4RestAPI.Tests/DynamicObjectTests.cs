using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace S4RestAPI.Tests;

/// <summary>
///     S4DynamicObject: parsing, members, indexers, IsSet, enumeration and the masked form.
/// </summary>
public class DynamicObjectTests
{
    /// <summary>
    ///     Job 7: parse, read and set members, and write JSON unmasked and masked.
    /// </summary>
    [Fact]
    public void ReadsSetsAndWritesJson()
    {
        dynamic sale = new S4DynamicObject("{\"card\":{\"number\":\"4111111111111111\"},\"items\":[{\"sku\":\"A\"}]}");
        sale.amount = new S4DynamicObject();
        sale.amount.total = 5;
        sale["currency"] = "USD";

        Assert.Equal("A", (string)sale.items[0].sku);
        Assert.Null(sale.missing);
        var json = JObject.Parse((string)sale.ToJson());
        Assert.Equal(5, (int)json["amount"]["total"]);
        Assert.Equal("USD", (string)json["currency"]);
        Assert.Equal("4111111111111111", (string)json["card"]["number"]);
        Assert.Equal("xxxxxxxxxxxxxxxx", (string)JObject.Parse((string)sale.ToLog())["card"]["number"]);
        Assert.Equal((string)sale.ToLog(), (string)sale.ToString());
        Assert.Equal("{}", new S4DynamicObject("42").ToJson());
    }

    /// <summary>
    ///     IsSet walks objects, checks indexes and their bounds, and takes the first element without one.
    /// </summary>
    [Theory]
    [InlineData("a.b[1].c", true)]
    [InlineData("a.b[2].c", false)]
    [InlineData("a.b[x].c", false)]
    [InlineData("a.b.d", true)]
    [InlineData("a.b[1]", true)]
    [InlineData("a.z", false)]
    public void IsSetFollowsPathsAndIndexes(string path, bool set)
    {
        Assert.Equal(set, new S4DynamicObject("{\"a\":{\"b\":[{\"d\":1},{\"c\":null}]}}").IsSet(path));
    }

    /// <summary>
    ///     Writing past the end pads with nulls; an array enumerates wrappers, an object its properties.
    /// </summary>
    [Fact]
    public void ArraysPadWhenWrittenPastTheEndAndEnumerate()
    {
        dynamic list = new S4DynamicObject("[{\"a\":1}]");

        list[2] = new S4DynamicObject("{\"b\":2}");

        Assert.Equal("[{\"a\":1},null,{\"b\":2}]", JToken.Parse((string)list.ToJson()).ToString(Formatting.None));
        Assert.Null(list[5]);
        Assert.Equal(3, ((S4DynamicObject)list).Cast<S4DynamicObject>().Count());
        Assert.Equal(new[] { "card" }, new S4DynamicObject("{\"card\":{}}").Cast<JProperty>().Select(p => p.Name));
    }

    /// <summary>
    ///     ToLog masks inside each result and every element of an array on a listed path, on a copy.
    /// </summary>
    [Fact]
    public void ToLogMasksEachResultAndEveryArrayElementOnAPath()
    {
        var response = new S4DynamicObject("{\"result\":[{\"transaction\":{\"airline\":{\"tickets\":[{\"passengerName\":\"Ada\"},{\"passengerName\":\"Bob\"}]}}}]}");

        var log = response.ToLog();

        Assert.DoesNotContain("Ada", log);
        Assert.DoesNotContain("Bob", log);
        Assert.Contains("Ada", response.ToJson());
    }
}
