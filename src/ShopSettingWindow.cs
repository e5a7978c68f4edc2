/*
 * Edits one shop record in a dialog. The int argument is the shop id, and 0 means a new shop. On a
 * successful save it clears the shop caches and closes with OK.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using STD = RaldeRix.Config.StandardTableColumn;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/shop/shop_setting.html", Title = "店铺设置", Width = 700, Height = 350)]
    class ShopSettingWindow : BaseWindow<int>
    {
        public ShopSettingWindow()
        {
        }

        protected override void OnLoad()
        {
            // Only an existing shop is loaded. After that, its owner and shop number are locked so
            // they cannot change.
            if (args > 0) {
                Q("#shop_info").DbBind("sys_shop_get", new object[] { args });
                Row row = DB.Row("sales_trade_for_shop", new object[] { args });
                // When sales trades already reference this shop, its name is locked as well.
                if (row["num"].ToInteger() > 0) {
                    Q("[field='shop_name']").SetState(ElementState.STATE_DISABLED, 0, true);
                }
                Q("[field='owner_id']").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("[field='shop_no']").SetState(ElementState.STATE_DISABLED, 0, true);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;

            try {
                Element self = Q("#shop_info");
                // Whether the dialog inserts or updates depends only on the id it was opened with.
                if (args == 0) {
                    self.DbInsert("sys_shop_insert");
                } else {
                    self.DbUpdate("sys_shop_update", new Dictionary<string, int> { 
                            { STD.SHOP_ID, args }
                        });
                }
            } catch (DbException e) {
                // Database unique-key violations are shown as readable messages: a duplicate shop
                // number, or a duplicate name under the same owner. The dialog then stays open.
                ShowException(e, new Dictionary<string, string>{ 
                        {"UK_sys_shop_no", "店铺编号不能重复"},
                        {"UK_sys_owner_id_and_shop_name", "同一货主下店铺名称不能重复"}
                }
                );
                return;
            }
            // Cached shop lists are dropped so later reads pick up the change.
            Cache.RemoveSQL("sys_shop_all");
            Cache.RemoveSQL("sys_shop_list");
            StockSalesPrintWindow.ResetShopCache();
            EndDialog(IDOK);
        }
    }
}
