/*
 * Shows consumable stock in a paged list, adds consumables to stock through a selection dialog,
 * and deletes selected ones. Deletions report any that are refused. Clicking a row binds the
 * bottom tab, which shows the item's picture.
 */
using System.Collections.Generic;
using Htmlayout;

using CommonUtil;
using STD = RaldeRix.Config.StandardTableColumn;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "consume/consume_stock_spec.html",Style = Style.WS_OVERLAPPED, Title = "耗材品库存", Width = 900, Height = 600)]
    public class ConsumeStockSpecWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;
        public ConsumeStockSpecWindow()
        {
        }

        protected override void OnLoad()
        {
            // The attach call comes before the first search, as it does in the other windows here.
            Q("#all_goods_list").Xcall("attach", "consume_stock_spec_query");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list")
                .DbPageBind("consume_stock_spec_query", new object[] { qp });
        }

        [Click("#btn_addconsume")] 
        void OnClickAddConsume()
        {
            var args = new Dictionary<string, object>();
            if (DoModal<ConsumeSpecSelectWindow, Dictionary<string, object>>(null, args) != IDOK)
                return;
            // The selection dialog puts the chosen ids in args["consumeids"]. They reach the
            // database only through this call, because the add call that follows takes no
            // arguments.
            DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(args["consumeids"]) });
            DB.Exec("consume_stock_spec_add_consume", new object[] { });
            Q("#all_goods_list").Xcall("refresh");
        }

        [ClickTR("#all_goods_list")]
        void OnClickTrGoodsList()
        {
            var trChecked = Q("#all_goods_list > tr:checked");
            if (trChecked == null)
                return;
            var consumeId = trChecked.RecId();
            // An empty string is read when the row has no image URL.
            var picUrl = trChecked.GetData(STD.IMG_URL, string.Empty);
            BindTab("#bottom_tabs", OnBindTab, consumeId, picUrl);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickTrGoodsList();
        }

        void OnBindTab(string name, Element el, long consumeId, string picUrl)
        {
            switch (name)
            {
                case "goods_pic":
                    RaldeRix.Service.ImageService.SetElement(
                        Q("picture"), picUrl.Length > 0 ? picUrl : " ");
                    break;
            }
        }
        /// <summary>
        /// Both attributes bind the same method, so the menu command and the button both delete.
        /// </summary>
        [Command("#mun_delconsume")]

        [Click("#btn_delconsume")]
        void OnClickDelConsume()
        {
            List<long> ids = Q("#all_goods_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要删除的耗材品");
                return;
            }
            if (!Confirm("确定要删除耗材品吗?"))
                return;
            string idsJson = DB.ImportArray(ids);
            RowSet rows = DB.Rows("consume_stock_spec_del", new object[] { idsJson });

            // The returned rows are the consumables that could not be deleted, keyed by
            // CONSUME_ID. The list is refreshed either way.
            if (rows.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                            Title = "不可删除耗材品列表",
                            Key = STD.CONSUME_ID,
                            Head = new TupleList { 
                                    { STD.CONSUME_NO, "耗材品编号" }, 
                                    { STD.CONSUME_NAME, "耗材品名称" }, 
                                    { STD.MESSAGE, "错误原因" }
                                }, 
                            Rows = rows
                        });
            }
            Q("#all_goods_list").Xcall("refresh");
        }

    }
}
