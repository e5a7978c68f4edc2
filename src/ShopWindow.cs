/*
 * Lists shops with a search bar and opens the shop dialog to add or edit a shop. Id 0 means add, a
 * row id means edit. The list is refreshed only when the dialog returns OK.
 */
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/shop/shop.html", Title = "店铺", 
                Style = Style.WS_OVERLAPPEDWINDOW, 
                Width = 768, Height = 1024)]
    class ShopWindow : BaseWindow<int>
    {
        public ShopWindow()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#shop_list")
                .DbPageBind("sys_shop_query", new object[] { qp });
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            if (DoModal<ShopSettingWindow, int>(null, 0) == IDOK) {
                Q("#shop_list").Xcall("refresh");
            }
        }

        [DblClickTR("#shop_list"), Click("#btn_modified")]
        void OnClickModified()
        {
            Element trChecked = Q("#shop_list > tr:checked");
            if (trChecked == null) {
                Alert("请选择店铺!");
                return;
            }
            // The row id is cast to int because the dialog's argument type is int.
            if (DoModal<ShopSettingWindow, int>(null, (int)trChecked.RecId()) == IDOK) {
                Q("#shop_list").Xcall("refresh");
            }
        }
    }
}
