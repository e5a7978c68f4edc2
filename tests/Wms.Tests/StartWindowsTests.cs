/*
 * Runs scripted sessions through HostFixture.Run and checks the lines the host prints: the brand
 * list, creating, deleting and updating a brand, and the notifications on the welcome screen. In
 * each script, `reply` lines queue the answer to a named server call. Each script then opens a
 * window, acts on it, and closes it. The tests then look for SERVER, CONFIRM, ALERT and CLOSE
 * lines, or for the table HTML that `show` printed.
 */
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    [Collection("host")]
    public class StartWindowsTests
    {
        /// <summary>
        /// A queued answer for the brand list query, holding two rows; tests that open
        /// GoodsBrandWindow prepend it so the grid has rows 1 and 2.
        /// </summary>
        const string Brands = "reply goods_brand_all [{\"rec_id\":1,\"brand_no\":\"B1\",\"brand_name\":\"Acme\"},{\"rec_id\":2,\"brand_no\":\"B2\",\"brand_name\":\"Bolt\"}]\n";

        [Fact]
        public void BrandListShowsTheRowsTheServerGave()
        {
            var output = HostFixture.Run(Brands + "open GoodsBrandWindow\nshow #goods_brand\nclose");
            var screen = output.Single(l => l.StartsWith("<table"));
            // Each row carries its id and every field as data- attributes, and the cells keep the
            // field name that the screen shows.
            Assert.Contains("<tr rec_id=\"2\" data-rec_id=\"2\" data-brand_no=\"B2\" data-brand_name=\"Bolt\"><td field=\"brand_no\">B2</td><td field=\"brand_name\">Bolt</td>", screen);
        }

        [Fact]
        public void NewBrandSendsTheTypedFieldsAndRefreshesTheList()
        {
            // No brand list reply is queued here, so the list starts and refreshes with whatever
            // default answer the host gives.
            var output = HostFixture.Run("open GoodsBrandWindow\nclick #btn_new\nset \"#content [field=brand_name]\" Nike\nset \"#content [field=brand_no]\" N1\nclick #btn_save\nclose");
            Assert.Contains(output, l => l.StartsWith("SERVER goods_brand_insert [{") && l.Contains("\"brand_no\":\"N1\"") && l.Contains("\"brand_name\":\"Nike\""));
            // In these tests the trailing 1 on a CLOSE line follows a save, and 2 follows a plain
            // close.
            var saved = System.Array.FindIndex(output, l => l == "CLOSE BrandEditWindow 1");
            Assert.True(saved > 0);
            // The list refresh must be the very next line after the edit dialog closes, so the
            // order of close-then-refresh is fixed.
            Assert.Equal("SERVER goods_brand_all []", output[saved + 1]);
        }

        [Fact]
        public void DeleteAsksFirstAndSendsTheCheckedRow()
        {
            // The scripted `no` answers only the next confirm, so the first delete click is
            // declined and the second is confirmed by default.
            var output = HostFixture.Run(Brands + "open GoodsBrandWindow\nselect #goods_brand > tr[rec_id=2]\nno\nclick #btn_del\nclick #btn_del\nshow #goods_brand\nclose");
            Assert.Equal(2, output.Count(l => l == "CONFIRM 确认删除选定的品牌！ -> no" || l == "CONFIRM 确认删除选定的品牌！ -> yes"));
            Assert.Single(output, l => l == "SERVER goods_brand_delete [2]");
            // Row 2 must be gone from the grid after the delete, even though no new list answer
            // was queued.
            Assert.DoesNotContain("rec_id=\"2\"", output.Single(l => l.StartsWith("<table")));
        }

        [Fact]
        public void DuplicateBrandShowsTheWindowsOwnMessage()
        {
            // The update reply is a duplicate-key error; the test expects the window's own message
            // instead of the raw server text, and the dialog then closes with 2.
            var output = HostFixture.Run(Brands + "open GoodsBrandWindow\nselect #goods_brand > tr[rec_id=1]\n" +
                "reply goods_brand_get {\"rec_id\":1,\"brand_no\":\"B1\",\"brand_name\":\"Acme\"}\n" +
                "reply goods_brand_update {\"error\":101,\"message\":\"Duplicate entry 'B2' for key 'UK_goods_brand_no'\"}\n" +
                "click #btn_modify\nset \"#content [field=brand_no]\" B2\nclick #btn_save\nclose\nclose");
            Assert.Contains(output, l => l.StartsWith("SERVER goods_brand_update [1,{") && l.Contains("\"brand_no\":\"B2\""));
            Assert.Contains(output, l => l.StartsWith("ALERT") && l.EndsWith(": 相同的货主和品牌编码已存在"));
            Assert.Contains("CLOSE BrandEditWindow 2", output);
        }

        [Fact]
        public void WelcomeListsMyNotifications()
        {
            // Opening the window must send the notification query with an empty argument list, and
            // the queued row 9 must reach the grid.
            var output = HostFixture.Run("reply aux_notification_mine [{\"rec_id\":9,\"title\":\"t\"}]\nopen WelcomeWindow\nshow #msg_list\nclose");
            Assert.Contains("SERVER aux_notification_mine []", output);
            Assert.Contains("rec_id=\"9\"", output.Single(l => l.StartsWith("<table")));
        }
    }
}
