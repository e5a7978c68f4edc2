/*
 * Lists goods that have no pick-area position bound, filtered by owner and warehouse, and starts a
 * stock position adjustment for the checked goods. Each search records the warehouse filter in
 * selectedWarehouseId. Creating the adjustment requires a chosen owner, exactly one warehouse
 * matching that recorded filter, and checked rows that all belong to that owner and have stock.
 * The spec ids and filters then go to StockPositionAdjustWindow, and the list refreshes when it
 * returns IDOK.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/position/goods_not_bind_pick_position.html", Title = "没有绑定拣货区货位的货品", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    class goodsNotBindPickPositionWindow : BaseWindow<object>
    {

        /// <summary>
        /// Warehouse filter value as of the last search, compared later so the listed goods come
        /// from the warehouse now selected.
        /// </summary>
        private object selectedWarehouseId;

        public goodsNotBindPickPositionWindow()
        {

        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }


        [Click("#btn_search")]
        private void OnClickSearch()
        {
            selectedWarehouseId = Q("[qp='warehouse_id']").GetValue();
            string qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("goods_spec_not_bind_pick_positon_query",qp);
        }

        [Command("#mnu_add_adjust")]
        private void OnCreateAdjustList()
        {
            int ownerId = (int)(Q("[qp = 'owner_id']").GetValue());
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            object warehouse_id_gotten = Q("[qp='warehouse_id']").GetValue();

            if (warehouse_id_gotten == null)
            {
                Alert("请选择仓库");
                return;
            }

            // The warehouse filter yields an int array, so more than one element means several
            // warehouses are selected.
            if ((warehouse_id_gotten as int[]).Length > 1)
            {
                Alert("仅可选择一个仓库");
                return;
            }

            if (selectedWarehouseId == null)
            {
                Alert("货品所在仓库与所选仓库不一致");
                return;
            }

            if ((warehouse_id_gotten as int[])[0] != (selectedWarehouseId as int[])[0])
            {
                Alert("货品所在仓库与所选仓库不一致");
                return;
            }

            //仅在该货主上进行下列操作
            bool ownerIdIsChecked = true;
            bool availableNumIsChecked = true;
            List<string> availableNumIsIncorrect = new List<string>();

            // Scans only the checked rows; any row with another owner, or with available_num equal
            // to 0.0000, fails the check.
            ForEach(element =>
            {
                int owner_id = element.GetData("owner_id", 0);
                if ( owner_id!= ownerId )
                {
                    ownerIdIsChecked = false;
                }
                // A row lacking available_num also defaults to 0.0000 and is treated as having no
                // stock.
                string availabeNum = element.GetData("available_num", "0.0000");
                if (availabeNum == "0.0000")
                {
                    availableNumIsChecked = false;
                    availableNumIsIncorrect.Add(element.GetData("spec_no", string.Empty));
                }
            }, "#goods_list > tr:checked");

            if (!ownerIdIsChecked)
            {
                Alert("货品所在货主与所选货主不一致");
                return;
            }
            if (!availableNumIsChecked)
            {
                // Only the first failing spec number is reported.
                Alert("商家编码："+availableNumIsIncorrect[0] +"，备货区无库存");
                return;
            }

            List<Int64> spec_ids = Q("#goods_list").SelectedRowsId(false);
            string strList = Model.DB.ImportArray(spec_ids);
            Dictionary<string, object> param = new Dictionary<string, object>();
            // Marker entry sent along with the owner, warehouse and id list.
            param["goods_not_bind"] = "goods_not_bind";
            param["owner_id"] = ownerId;
            param["warehouse_id"] = (warehouse_id_gotten as int[])[0];
            param["spec_ids"] = strList;


            if (((Window)this).DoModal("StockPositionAdjustWindow", param) == IDOK)
            {
                Q("#goods_list").Xcall("refresh");
            }


        }

    }
}
