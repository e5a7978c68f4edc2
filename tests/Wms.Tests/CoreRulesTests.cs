/*
 * Unit tests for the shared helpers the screens rely on: the length-prefixed query string from
 * Window.ToQueryParam, the messages DbException picks by error code, how DB.ImportArray passes id
 * lists, name lookup in DB.Rows regardless of case, and how ShowException chooses a message by the
 * key named in a database error. Tests that need the host drive it through HostFixture and read
 * back the lines it records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Control;
using RaldeRix.Model;
using Xunit;

namespace Wms.Tests
{
    [Collection("host")]
    public class CoreRulesTests
    {
        [Fact]
        public void ToQueryParamWritesLengthPrefixedPairs()
        {
            var dict = new Dictionary<string, object> { { "id", 7 }, { "on", true }, { "ids", new[] { 3, 5 } }, { "memo", null }, { "s", "a;b:c" } };
            // Each pair is a two-digit key length, the key, a colon, a four-digit value length and
            // the value. So "id" gives 02-id and 7 gives 0001-7, true is written as 1, and an int
            // array as 3,5. Null becomes an empty value of length 0000, and "a;b:c" keeps its own
            // separators because its length 0005 bounds it.
            Assert.Equal("02-id:0001-7;02-on:0001-1;03-ids:0003-3,5;04-memo:0000-;01-s:0005-a;b:c", Window.ToQueryParam(dict));
        }

        [Fact]
        public void DbExceptionMapsCodesAndKeepsCallerMessage()
        {
            Assert.Equal("密码错误或帐号不存在", new DbException("x", 10).ToString());
            Assert.Equal("in use", new DbException("fk", 1451).ToString("in use"));
            // For code 1451 a message passed by the caller wins, and a null one falls back to the
            // exception's own text. Code 1644 returns its own text even when a message is passed.
            Assert.Equal("fk", new DbException("fk", 1451).ToString(null));
            Assert.Equal("无效整数值", new DbException("Incorrect integer value: 'a'", 1366).ToString());
            Assert.Equal("raw", new DbException("raw", 1644).ToString("ignored"));
        }

        [Fact]
        public void ImportArrayJoinsFewIdsAndSendsManyToTheServer()
        {
            Assert.Equal("3,5", DB.ImportArray(new List<long> { 3, 5 }));
            // An empty list gives a single space, not an empty string. Twenty-one ids are sent
            // through sys_import_tmp as a JSON array, and the return value is then empty.
            Assert.Equal(" ", DB.ImportArray(new List<long>()));
            string many = null;
            var output = HostFixture.Capture(() => many = DB.ImportArray(Enumerable.Range(1, 21).Select(i => (long)i).ToList()));
            Assert.Equal("", many);
            Assert.Contains("SERVER sys_import_tmp [\"[1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21]\"]", output);
        }

        [Fact]
        public void RowsFromTheServerAreLookedUpByNameWhateverTheCase()
        {
            HostFixture.Run("reply goods_brand_all [{\"rec_id\":1,\"Brand_Name\":\"Acme\"},{\"rec_id\":2,\"Brand_Name\":\"Bolt\"}]");
            var rows = DB.Rows("goods_brand_all");
            Assert.Equal(2, rows.Count);
            Assert.Equal("Bolt", rows[1]["BRAND_NAME"]);
            object missing;
            Assert.False(rows[0].TryGetValue("brand_no", out missing));
            Assert.Throws<KeyNotFoundException>(() => rows[0]["brand_no"]);
        }

        [Fact]
        public void ShowExceptionPicksTheMessageOfTheKeyNamedInTheError()
        {
            HostFixture.Run("open AboutWindow");
            var win = (BaseWindow<object>)Host.Shell.Current.Window;
            var messages = new Dictionary<string, string> { { "uk_code", "code taken" }, { "fk_brand", "brand in use" } };
            var output = HostFixture.Capture(() =>
            {
                // The key is found both in the "for key 'name'" form and in the CONSTRAINT `name`
                // form. A key with no entry in the map still yields a message that names it.
                win.ShowException(new DbException("Duplicate entry 'x' for key 'uk_code'", 101), messages);
                win.ShowException(new DbException("Cannot delete: CONSTRAINT `fk_brand` FOREIGN KEY (`brand_id`)", 1451), messages);
                win.ShowException(new DbException("Duplicate entry 'x' for key 'uk_other'", 101), messages);
            });
            HostFixture.Run("close");
            Assert.Contains(output, l => l.EndsWith(": code taken"));
            Assert.Contains(output, l => l.EndsWith(": brand in use"));
            Assert.Contains(output, l => l.Contains("uk_other"));
        }
    }
}
