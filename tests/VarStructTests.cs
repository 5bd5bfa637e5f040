using WelvaLin.Serialize;
using Xunit;

namespace WelvaLin.Tests
{
    public class VarStructTests
    {
        static VarStruct Nested()
        {
            VarStruct vs = new VarStruct();
            vs["zeta"].Set("last letter first");
            vs["alpha"].Set(42);
            vs["removed"].Set(true);
            vs["mid"].Set(2.5);
            VarStruct inner = vs["inner"].CreateStruct();
            inner["y"].Set("why");
            inner["b"].Set(false);
            VarArray list = vs["list"].CreateArray(2);
            list[0].Set(7);
            list[1].CreateStruct()["k"].Set("v");
            vs.Remove("removed");
            return vs;
        }

        static void AssertSame(VarStruct vs)
        {
            Assert.Equal(new[] { "zeta", "alpha", "mid", "inner", "list" }, vs.GetAllKeys());
            Assert.Equal("last letter first", vs["zeta"].GetString());
            Assert.Equal(42, vs["alpha"].GetInt32());
            Assert.Equal(2.5, vs["mid"].GetDouble());
            Assert.Equal(new[] { "y", "b" }, vs["inner"].GetStruct().GetAllKeys());
            Assert.Equal("why", vs["inner"].GetStruct()["y"].GetString());
            Assert.False(vs["inner"].GetStruct()["b"].GetBool());
            Assert.Equal(2, vs["list"].GetArray().GetSize());
            Assert.Equal(7, vs["list"].GetArray()[0].GetInt32());
            Assert.Equal("v", vs["list"].GetArray()[1].GetStruct()["k"].GetString());
        }

        [Fact]
        public void NestedStructGoesToBlobAndBackWithItsKeysInOrder()
        {
            VarStruct back = new VarStruct();
            back.FromBlob(Nested().ToBlob());
            AssertSame(back);
        }

        [Fact]
        public void NestedStructGoesToJsonAndBackWithItsKeysInOrder()
        {
            string json = Nested().ToJson();
            Assert.StartsWith("{\"zeta\":", json.Replace(" ", ""));
            VarStruct back = new VarStruct();
            back.FromJson(json);
            AssertSame(back);
        }
    }
}
