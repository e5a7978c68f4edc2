using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using Xunit;

namespace Wms.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void ToQueryParamWritesLengthPrefixedPairs()
        {
            var dict = new Dictionary<string, object> { { "id", 7 }, { "on", true }, { "ids", new[] { 3, 5 } }, { "memo", null }, { "s", "a;b:c" } };
            Assert.Equal("02-id:0001-7;02-on:0001-1;03-ids:0003-3,5;04-memo:0000-;01-s:0005-a;b:c", Window.ToQueryParam(dict));
        }

        [Fact]
        public void DbExceptionMapsCodesAndKeepsCallerMessage()
        {
            Assert.Equal("密码错误或帐号不存在", new DbException("x", 10).ToString());
            Assert.Equal("in use", new DbException("fk", 1451).ToString("in use"));
            Assert.Equal("fk", new DbException("fk", 1451).ToString(null));
            Assert.Equal("无效整数值", new DbException("Incorrect integer value: 'a'", 1366).ToString());
            Assert.Equal("raw", new DbException("raw", 1644).ToString("ignored"));
        }
    }
}
