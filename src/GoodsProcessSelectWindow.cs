/*
 * Dialog for choosing a production order. On load it shows the owner selector when the
 * virtual_owner_manage setting is 1 and applies the status list from args to the status filter. It
 * then attaches the detail list to either the material or the product query, chosen by
 * operate_type, and runs the first search. Clicking an order loads its details. OK or a
 * double-click writes the chosen order's fields into args and ends the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "goods/goods_process/process_select.html",
    Title = "生产单选择", Width = 1024, Height = 768,
    Style = Style.WS_DLGFRAME | Style.WS_MAXIMIZEBOX)]
    public class GoodsProcessSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            //查询是否开启多货主
            Row row = Model.DB.Row("sys_setting_get", "virtual_owner_manage");
            // long.Parse throws if the stored value is not numeric.
            if (row != null && long.Parse(row["value"].ToString()) == 1)
            {
                this.Q("#virtual_owner").SetStyleAttr("display", "block");
            }
            if ((args != null) && args.ContainsKey("status"))
            {
                // Although checked here, args["status"] is also cast to List<int> unconditionally
                // in OnClickSearch, so callers must always supply it.
                Element.SelectOrderStatusHandler(this.Q("[qp='status']"), (List<int>)args["status"]);
            }
            if ((args["operate_type"]).ToInteger() == 1)
            {
                Q("#process_detail_list").Xcall("attach", "goods_process_material_detail_byprocessid");
            }
            else
            {
                Q("#process_detail_list").Xcall("attach", "goods_process_product_detail_byprocessid");
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The status list is joined into a default filter, for example [10, 20] becomes
            // "10,20", and is merged with the [qp] inputs of the filter bar.
            String sql = ToQueryParam(".flat_bar", new Dictionary<string, object>() 
            { 
                { "default_status", string.Join(",", (List<int>)args["status"])}, 
                { "operate_type", args["operate_type"]}
            }, "[qp]");
            this.Q("#process_list").DbPageBind("goods_process_select_query", sql);
        }

        [ClickTR("#process_list")]
        private void OnClickTrProcess()
        {
            Element elem = this.Q("#process_list > tr:checked");
            if ((Element)null == elem)
            {
                return;
            }
            Int64 recId = elem.RecId();
            if ((args["operate_type"]).ToInteger() == 1)
            {
                Q("#process_detail_list").DbBind("goods_process_material_detail_byprocessid", recId);
            }
            else
            {
                // The product branch also passes the order's status to the detail query.
                Q("#process_detail_list").DbBind("goods_process_detail_byprocessid", new Dictionary<string, object>(){{"process_id",recId},
            {"process_status",elem.GetData("status", 0)}});
            }
        }

        [Click("#btn_ok")]
        [DblClickTR("#process_list")]
        private void OnSelectProcess()
        {
            Element elem = this.Q("#process_list > tr:checked");
            if ((Element)null == elem)
            {
                return;
            }
            // dict is the same object as args, so the caller of the dialog reads the selection
            // from the dictionary it passed in.
            Dictionary<string, object> dict = args;
            dict["orderId"] = elem.RecId();
            dict["orderNo"] = elem.Field("process_no").GetValue();
            dict["remark"] = elem.Field("remark").GetValue();
            dict["logisticsId"] = string.Empty;
            dict["logisticsNo"] = string.Empty;
            dict["postFee"] = "0";
            dict["otherFee"] = "0";
            dict["modified"] = elem.Field("modified").GetValue();
            dict["orderOmsNo"] = elem.Field("oms_process_no").StringValue;
            dict["ownerId"] = Q("#owner_id").GetValue();
            dict["origin_owner_id"] = (elem.GetData("origin_owner_id", 0)).ToInteger();
            dict["source_id"] = (elem.GetData("source_id", 0)).ToInteger();
            // Warehouse ids are only filled when the order has a source_id greater than 0;
            // otherwise any earlier values in args are left as they were.
            if ((elem.GetData("source_id", 0)).ToInteger() > 0)
            {
                dict["inWarehouseId"]=(elem.GetData("in_warehouse_id", 0));
                dict["outWarehouseId"] = (elem.GetData("out_warehouse_id", 0));
            }
            EndDialog(1);
        }
    }
}
