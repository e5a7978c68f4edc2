/*
 * Dialog for choosing the goods on an order, working on a #goods_list table. OnLoad fills the
 * table from args["haveGoods"]["specInfo"]. The add button opens GoodsSpecSelectWindow and merges
 * its picks into the table. The delete button removes checked rows. Save checks every row and
 * writes specInfo and goodsRelation back into args. Each row is cloned from the template row under
 * .temp, and both spec_id and rec_id are set to the spec id, so RecId() later yields the spec id.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// 选择订单货品资料弹出层逻辑
    /// </summary>
    [Window(Title = "选择货品", View = "goods/goods_select/trade_goods_select.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 600)]
    public class TradeGoodsSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // The caller must pass haveGoods; a missing key or a value that is not a dictionary
            // throws here.
            var haveGoods = (Dictionary<string, object>)args["haveGoods"];

            //已有货品赋值
            if (haveGoods.ContainsKey("specInfo"))
            {
                // Each entry is a dictionary with specId, num and specType, the same keys
                // OnClickSave writes, so an earlier result can be passed back in to reopen the
                // selection.
                var list = (List<object>)haveGoods["specInfo"];
                var goods_list = Q("#goods_list");
                var tr = Q(".temp > tr");

                for (int i = 0; i < list.Count; i++)
                {
                    var itemDic = (Dictionary<string, object>)list[i];
                    var specId = itemDic["specId"];
                    var num = itemDic["num"];
                    var specType = itemDic["specType"];

                    // Display fields come from the database row for the spec id, while count and
                    // type come from the passed entry.
                    var row = DB.Row("goods_spec_get_by_spec_id", specId);
                    var newtr = tr.Clone();
                    newtr.AppendTo(goods_list)
                        .Bind(row).SetAttr("spec_id", specId).SetAttr("rec_id", specId);
                    
                    newtr.Field("goods_count").SetValue(num);
                    newtr.Field("goods_type").SetValue(specType);
                }
            }

            //显示组合装明细关联方式
            if (args.ContainsKey("goodsRelation"))
            {
                // The relation selector stays hidden unless the caller passes goodsRelation, yet
                // OnClickSave reads #goods_relation in every case.
                Q("#relation").SetStyleAttr("display", "block");
                Q("#goods_relation").SetValue(args["goodsRelation"].ToInteger());

            }

        }


        /// <summary>
        /// 新建货品
        /// </summary>
        [Click("#btn_new_goods")]
        private void OnClickAddSpec()
        {
            var newArgs = new Dictionary<string, object>();

            // The child dialog fills newArgs; on result 1 it must hold the lists specids and nums,
            // where nums[i] belongs to specids[i].
            var res = this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, newArgs);
            if (res != 1)
            {
                return;
            }

            var goods_list = Q("#goods_list");
            var tr = Q(".temp > tr");

            var specids = (List<object>)newArgs["specids"];
            var nums = (List<object>)newArgs["nums"];

            for (int i = 0; i < specids.Count; i++)
            {
                // The direct cast needs each element to be a boxed int.
                var specId = (int)specids[i];
                // An existing row is found by its spec_id attribute and its count is raised
                // instead of adding a duplicate; for example, an existing count of 2 plus a new
                // pick of 3 gives 5.
                var row = Q(string.Format("#goods_list > tr[spec_id={0}]", specId));
                if (row == null)
                {

                    var goods = DB.Row("goods_spec_get_by_spec_id", specId);
                    var newtr = tr.Clone();
                    newtr.AppendTo(goods_list)
                        .Bind(goods).SetAttr("spec_id", specId).SetAttr("rec_id", specId)
                        .Field("goods_count").SetValue(nums[i]);
                }
                else
                {
                    var odata = row.Field("goods_count").GetValue();

                    row.Field("goods_count").SetValue(nums[i].ToInteger() + odata.ToInteger());
                }
            }
            
        }

        [Click("#btn_del_goods")]
        [DblClickTR("#goods_list")]
        private void OnClickDelGoods()
        {
            // This only guards against an empty selection; the removal itself destroys every
            // checked row.
            var sel = Q("#goods_list").SelectedRowsId(false);
            if (sel.Count == 0)
            {
                Alert("请选择单品!");
                return;
            }

            if (!Confirm("确定要删除所选单品吗？"))
            {
                return;
            }

            S("#goods_list > tr:checked").Destroy();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            //检查数据有效性
            bool ok = true;
            // Checking stops at the first bad row, so only that row's problem is reported and
            // nothing is saved.
            foreach (var row in Q("#goods_list").Rows())
            {
                // rec_id holds the spec id, so a row whose id converts to false counts as invalid.
                var opType = row.RecId();
                if (!opType.ToBool())
                {
                    Alert("存在无效货品！");
                    ok = false;
                    break;
                }

                var num = row.Field("goods_count").GetValue();
                if (!num.ToBool())
                {
                    Alert("货品数量不能为空！");
                    ok = false;
                    break;
                }

                // Type 0 rows need a nonzero count and type 2 rows need a count above 1; a count
                // of 1 passes for type 0 but fails for type 2, and other types face only the empty
                // check.
                if (row.Field("goods_type").GetValue().ToInteger() == 0 && row.Field("goods_count").GetValue().ToInteger() == 0)
                {
                    Alert("选择货品数量不能为0");
                    ok = false;
                    break;
                }

                if (row.Field("goods_type").GetValue().ToInteger() == 2 && row.Field("goods_count").GetValue().ToInteger() <= 1)
                {
                    Alert("选择货品数量不能小于1");
                    ok = false;
                    break;
                }
            }

            if (!ok)
            {
                return;
            }

            var specListAll = new List<object>();
            // The selector leaves out the header row, so only data rows are returned.
            Q("#goods_list").ForEach((element) =>
            {
                var singleGoods = new Dictionary<string, object>();
                var specId = element.RecId();
                var count = element.Field("goods_count").GetValue();
                var specType = element.Field("goods_type").GetValue();
                singleGoods["specId"] = specId;
                singleGoods["num"] = count;
                singleGoods["specType"] = specType;
                specListAll.Add(singleGoods);
            },
            "tr:not(.header)");

            // args is written only after every row passes the checks.
            args["specInfo"] = specListAll;
            args["goodsRelation"] = Q("#goods_relation").GetValue();
            EndDialog(1);
        }
    }
}
