/*
 * Holds two windows for splitting sales trades. TradeSplitWindow takes one trade id. Each
 * main-list row carries left_num and split_num, and raising split_num mirrors that quantity into
 * one row per spec_id in the new list, after which the totals are recomputed. Splitting stages the
 * new rows with sys_import_tmp, runs sales_trade_split, and then lowers left_num so another split
 * can follow. TradeSplitCustomWindow gathers goods for several trades. It can save and reload
 * named rules as JSON and, on save, stages goods rows plus one row per trade before calling
 * sales_trade_split_custom.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "orders/sales/trade_split.html", Title = "订单拆分", Width = 1100, Height = 720)]
    class TradeSplitWindow : BaseWindow<Int64>
    {
        protected override void OnLoad()
        {

            Q("#old_trade").DbBind("sales_trade_get", args);

            Q("#main_goods_list").DbBind("sales_trade_split_detail_get", args);

            onTotalUpdate();
        }

        /// <summary>
        /// Recomputes the totals for both lists: distinct spec ids, total quantity, and weight as
        /// quantity times single_weight. The main list counts left_num and the new list counts num.
        /// For example, two main rows of spec 5 with left_num 2 and 1 and single_weight 0.5 give 1
        /// kind, count 3 and weight 1.5.
        /// </summary>
        private void onTotalUpdate()
        {
            List<int> specIds = new List<int>();
            decimal goodsCount = 0;
            decimal weight = 0;
            Q("#main_goods_list").ForEach((element) =>
            {
                int specId = element.GetData("spec_id", 0);
                // A spec id is counted once however many rows share it.
                if (!specIds.Contains(specId))
                {
                    specIds.Add(specId);
                }
                goodsCount += element.Field("left_num").DecimalValue;
                weight += element.Field("left_num").DecimalValue * element.Field("single_weight").DecimalValue;
            }, "tr:not(.header)");

            Q("#goods_type_count").SetValue(specIds.Count);
            Q("#goods_count").SetValue(goodsCount.ToString(4, false));
            Q("#weight").SetValue(weight.ToString(4, false));

            List<int> newSpecIds = new List<int>();
            decimal newgoodsCount = 0;
            decimal newWeight = 0;
            Q("#new_goods_list").ForEach((element) =>
            {
                int specId = element.GetData("spec_id", 0);
                if (!newSpecIds.Contains(specId))
                {
                    newSpecIds.Add(specId);
                }
                newgoodsCount += element.Field("num").DecimalValue;
                newWeight += element.Field("num").DecimalValue * element.Field("single_weight").DecimalValue;
            }, "tr:not(.header)");

            Q("#new_goods_type_count").SetValue(newSpecIds.Count);
            Q("#new_goods_count").SetValue(newgoodsCount.ToString(4,false));
            Q("#new_weight").SetValue(newWeight.ToString(4,false));
        }

        [DblClickTR("#main_goods_list")]
        void OnDbClickGoodsList()
        {
            Element select = Q("#main_goods_list >tr:checked");
            if (select == null) return;
            decimal left = select.Field("left_num").DecimalValue;
            // Each double-click adds one unit, and only while split_num is below left_num. With
            // left 3 and split 3 nothing changes.
            if (left <= select.Field("split_num").DecimalValue) return;
            select.Field("split_num").SetValue(select.Field("split_num").DecimalValue + 1);
            // The value is read back from the field so that the new-list row gets exactly what the
            // main row now shows.
            decimal num = select.Field("split_num").DecimalValue;
            addNewGoods(select,num);
        }

        [EditValueChanged("[field=split_num]")]
        void OnValueChangeSplitNum(Element e)
        {
            // The edited input sits inside a main-list row, and that tr holds the spec_id data and
            // the other fields.
            Element parent = e.SelectParent("tr");
            decimal num =  parent.Field("split_num").DecimalValue;
            addNewGoods(parent, num);
        }

        /// <summary>
        /// Keeps at most one new-list row per spec_id, found by its data-spec_id attribute. A
        /// missing row is cloned from the ".new_goods_list" template and bound from the source
        /// row's insertable inputs. An existing row has its num and weight set directly, not added
        /// to. A quantity of 0 removes the row in either case, and the totals are then refreshed.
        /// </summary>
        private void addNewGoods(Element e, decimal num)
        {
            int specId = e.GetData("spec_id", 0);
            Element select = Q(string.Format("#new_goods_list > tr[data-spec_id={0}]", specId));
            if (select == null)
            {
                Element el = Q(".new_goods_list >tr").Clone();
                el.AppendTo(Q("#new_goods_list")).Bind(e.Inputs("[field]:not([not_update]):not([not_insert])")).SetData("spec_id", specId);
                el.Field("num").SetValue(num);
                // A new row takes single_weight from its own bound copy, while an existing row
                // below takes it from the source row e.
                el.Field("weight").SetValue((num * el.Field("single_weight").DecimalValue).ToString(4,false));
                // The row is created before the zero check, so a split of 0 ends with no row for
                // that spec.
                if(num==0)
                {
                    el.Destroy();
                }
            }
            else
            {
                select.Field("num").SetValue(num);
                select.Field("weight").SetValue((num * e.Field("single_weight").DecimalValue).ToString(4,false));
                if (num == 0)
                {
                    select.Destroy();
                }
            }
            onTotalUpdate();
        }

        [Click("#add_flag")]
        void OnClickAddFlag()
        {
            // After the flag dialog closes, the flag list is refreshed so that a newly added flag
            // can be chosen.
            DoModal<FlagWindow, int>(null, 1);
            Q("#trade_flag").Xcall("refresh");

        }

        [Click("#btn_continue,#btn_finish")]
        void OnClickSplit(Element e)
        {
            bool isFinish = false;
            // Both buttons share this handler. Only finish closes the dialog once the split
            // succeeds.
            if (e == Q("#btn_finish"))
            {
                isFinish = true;
            } 
            List<object> detailParams = new List<Object>();
            // Each new-list row becomes a triple of 0, a query string of its fields plus spec_id
            // and defect (both defaulting to 0), and 0.
            ForEach((element) =>
            {
                Dictionary<string, object> param = element.Inputs("[field]:not([not_update]):not([not_insert])");
                param["spec_id"] = element.GetData("spec_id", 0);
                param["defect"] = element.GetData("defect", 0);
                detailParams.Add(new object[] { 0, Window.ToQueryParam(param), 0 });
            }, "#new_goods_list>tr:not(.header)");
            if (detailParams.Count == 0)
            {
                Alert("请选择拆分货品");
                return;
            }
            int flag = Q("#trade_flag").IntegerValue;
            // The rows are staged first, and then the split runs for the trade in args with the
            // chosen flag.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            DB.Exec("sales_trade_split", args, flag);
            Alert("拆分成功");
            if (isFinish)
            {
                EndDialog(IDOK);
            }
       
            // Each main row keeps only what was not split. For example, left 5 and split 2 become
            // left 3 and split 0. The new list is then emptied for the next round.
            Q("#main_goods_list").ForEach((element) =>
            {
                element.Field("left_num").SetValue(element.Field("left_num").DecimalValue - element.Field("split_num").DecimalValue);
                element.Field("split_num").SetValue(0);
            }, "tr:not(.header)");
            Q("#new_goods_list").ListViewClear();
        }
    }

    [Window(View = "orders/sales/trade_split_custom.html", Title = "自定义拆分", Width = 1100, Height =620)]
    class TradeSplitCustomWindow : BaseWindow<Dictionary<string,object>>
    {
        /// <summary>
        /// The caller must put a List&lt;Int64&gt; under "trade_ids"; the cast throws for any other
        /// type.
        /// </summary>
        private List<Int64> tradeIds;

        protected override void OnLoad()
        {
            tradeIds = (List<Int64>)args["trade_ids"];
        }

        [Click("#btn_add_public_spec")]
        void OnAddPublicSpec()
        {
            // Each returned row with spec_id and num goes through addTradeGoods, so specs already
            // in the list have their quantities added.
            string inData = DB.ImportArray(tradeIds);
            RowSet goodsList = DB.Rows("trade_split_get_public_goods", inData);
            foreach (Row row in goodsList)
            {             
                addTradeGoods(row["spec_id"].ToInteger(), row["num"].ToDecimal(0), string.Empty);    
            }
        }

        [Click("#btn_add_spec")]
        void OnAddSpec()
        {          
            var specs_args = new Dictionary<string, object>();
            var ret = DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, specs_args);
            if (ret == IDOK) {
                // specids and nums are parallel lists filled by the selection window, so index i
                // pairs a spec with its quantity.
                for (int i = 0; i < (specs_args["specids"] as List<object>).Count; i++)
                {
                    int spec_id = ((specs_args["specids"] as List<object>)[i]).ToInteger();
                    decimal num = ((specs_args["nums"] as List<object>)[i]).ToDecimal(0);
                    addTradeGoods(spec_id, num, string.Empty);
                }
            }
        }

        /// <summary>
        /// Merges by spec_id. An existing row has num added to its num field (2 plus 3 becomes "5")
        /// and the new remark is ignored. Otherwise a row is cloned from the "table.temp" template
        /// and bound to the spec info read from the database, with num and remark set on that row.
        /// </summary>
        void addTradeGoods(int specId, decimal num, string remark)
        {
            Element exist = Q(String.Format("#goods_list > tr[data-spec_id={0}]", specId));
            if (exist != null)
            {
                exist.Q("[field='num']").SetValue((exist.Q("[field='num']").DecimalValue + num.ToDecimal(0)).ToString());
                return;
            }

            Element tradeGoods = Q("table.temp > tr").Clone();
            Row row = DB.Row("goods_spec_get_info", specId);
            row["num"] = num.ToDecimal(0);
            row["remark"] = remark;
            tradeGoods.AppendTo(Q("#goods_list"));
            tradeGoods.Bind(row, "spec_id").SetData("spec_id", specId);
        }

        [Click("#btn_del")]
        void OnDelSpec()
        {
            // Removes every checked row at once.
            S("#goods_list > tr:checked").Destroy();
        }

        [SelectChanged("#split_type")]
        void OnSelectSplitType(Element e)
        {
            // Value 1 hides the mode list, the template row and all num inputs, and shows the
            // relation list. Any other value does the reverse, and OnChangeSplitList repeats the
            // same switch.
            int splitType = e.IntegerValue;
            if (splitType==1) //关联拆
            {
                Q("#split_mode").SetStyleAttr("display", "none");
                Q(".temp_tr").SetStyleAttr("display", "none");
                S("[field='num']").SetStyleAttr("display", "none");
                Q("#split_relation").SetStyleAttr("display", "block");

            }else //批量拆
            {
                Q("#split_mode").SetStyleAttr("display", "block");
                Q(".temp_tr").SetStyleAttr("display", "block");
                S("[field='num']").SetStyleAttr("display", "block");
                Q("#split_relation").SetStyleAttr("display", "none");
            }
        }

        [Click("#add_flag")]
        void OnClickAddFlag()
        {
            DoModal<FlagWindow, int>(null, 1);
            Q("#trade_flag").Xcall("refresh");

        }

        [Click("#btn_save")]
        void OnSave()
        {
            int splitype = Q("#split_type").IntegerValue;
            List<Object> goodsList = new List<Object>();
            bool isEmpty = false;
            // Each goods row becomes record id, remark and num. A blank or zero num sets isEmpty
            // but does not stop the loop.
            Q("#goods_list").ForEach((element) =>
            {
                if (string.IsNullOrEmpty(element.Field("num").StringValue) || element.Field("num").IntegerValue == 0)
                    isEmpty = true;
                goodsList.Add(new object[] {
                    element.RecId(),
                    element.Field("remark").GetValue(), //这里请注意，备注的获取不能通过 xxx.StringValue获取
                    element.Field("num").GetValue()
                });

            }, "tr:not(.header)");
            // This check runs before the trade rows are appended below, so it counts goods rows
            // only.
            if (goodsList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            // Empty or zero quantities block saving only for split type 2.
            if (splitype == 2 &&isEmpty)
            {
                Alert("数量不能为空或者0");
                return;
            }

            // One row per trade follows the goods rows in the same array, with -3 in the first
            // slot where goods rows carry a record id.
            foreach (long tradeId in tradeIds)
            {
                goodsList.Add(new object[] { 
                    -3, 
                    tradeId,
                    0
                });
            }
            // The split mode comes from the relation list for type 1 and from the mode list
            // otherwise, as in OnAddRule.
            int ctSplit = 1;
            if (splitype == 1)
            {
                ctSplit = Q("#split_relation").IntegerValue;
            }
            else
            {
                ctSplit = Q("#split_mode").IntegerValue;
            }
            int flag = Q("#trade_flag").IntegerValue;
            DB.Exec("sys_import_tmp", JSON.Stringify(goodsList));
            RowSet ret = DB.Rows("sales_trade_split_custom",splitype, ctSplit, flag);
            // The rows returned by the procedure are handed back to the caller under "error".
            args["error"] = ret;
            EndDialog(IDOK);
        }

        [Click("#btn_add_rule")]
        void OnAddRule()
        {
            // Builds a two-item JSON array. Item 0 holds the settings: split_type stored as 1, or
            // 2 for any other value, plus split_mode and trade_flag. Item 1 holds the goods list
            // with spec_id, num and remark. OnChangeSplitList reads back this same layout.
            List<Object> goodsList = new List<object>();
            Q("#goods_list").ForEach((element) =>
            {
                Dictionary<string, object> item = new Dictionary<string,object>();
                item["spec_id"] = element.RecId();
                item["num"] = element.Field("num").GetValue();
                item["remark"] = element.Field("remark").GetValue();
                goodsList.Add(item);
            }, "tr:not(.header)");
            if (goodsList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            int splitype = Q("#split_type").IntegerValue;
            Dictionary<string, object> actions = new Dictionary<string,object>();
            if (splitype==1)           
            {
                actions["split_type"] = 1;
                actions["split_mode"] = Q("#split_relation").IntegerValue;
            }
            else
            {
                actions["split_type"] = 2;
                actions["split_mode"] = Q("#split_mode").IntegerValue;
            }       
            actions["trade_flag"] = Q("#trade_flag").IntegerValue;
            string data = fastJSON.JSON.ToJSON(new List<Object>() { actions, goodsList });
            // Data longer than 8000 characters is refused before the user is asked for a name.
            if (data.Length > 8000)
            {
                Alert("选择货品过多，无法保存");
                return;
            }
            var inputArgs = new Dictionary<string, object>() { { "title", "请输入名称" } };
            // TextInputWindow returns the entered name in inputArgs["body"], and cancelling saves
            // nothing.
            if (DoModal<TextInputWindow, Dictionary<string, object>>(null, inputArgs) != IDOK)
            {
                return;
            }
            try
            {
                DB.Exec("cfg_user_data_split_insert", data, inputArgs["body"]);

            }
            catch (DbException ex)
            {
                // A breach of the UK_cfg_ui_layout key is shown as a name-already-exists message,
                // and the rule list is left unrefreshed.
                ShowException(ex, new Dictionary<string, string>() {
                    {"UK_cfg_ui_layout", "名称已经存在！" }
                });
                return;
            }

            Q("#split_list").Xcall("refresh");
            Alert("保存成功");
        }

        [SelectChanged("#split_list")]
        void OnChangeSplitList(Element e)
        {
            // The goods list is cleared first, so choosing the entry with id 0 leaves it empty.
            Q("#goods_list").ListViewClear();
            int id = e.GetValue().ToInteger();
            if (id == 0)
            {
                return;
            }
           Row dataRow = DB.Row("cfg_user_data_get", id);
           // configs[0] holds the saved settings and configs[1] holds the goods, matching what
           // OnAddRule writes.
           List<object> configs = (List<Object>)fastJSON.JSON.Parse(dataRow["data"].ToString());
           Dictionary <string, object> configItem =(Dictionary <string,object>) configs[0];
           int splitype = configItem["split_type"].ToInteger();
           int ctSplit = configItem["split_mode"].ToInteger();
           int tradeFlag =configItem["trade_flag"].ToInteger();
           Q("#split_type").SetValue(splitype);
           Q("#trade_flag").SetValue(tradeFlag);
           if (splitype == 1) //关联拆
           {
               Q("#split_mode").SetStyleAttr("display", "none");
               Q(".temp_tr").SetStyleAttr("display", "none");
               S("[field='num']").SetStyleAttr("display", "none");
               Q("#split_relation").SetStyleAttr("display", "block");
               Q("#split_relation").SetValue(ctSplit); 

           }
           else //批量拆
           {
               Q("#split_mode").SetStyleAttr("display", "block");
               Q(".temp_tr").SetStyleAttr("display", "block");
               S("[field='num']").SetStyleAttr("display", "block");
               Q("#split_relation").SetStyleAttr("display", "none");
               Q("#split_mode").SetValue(ctSplit); 
           }

            // Goods are re-added through addTradeGoods, so duplicate spec ids in a rule are merged
            // by adding their quantities.
            foreach (Dictionary <string,object> goodsItem in (List<object>)configs[1])
            {
                int spec_id = goodsItem["spec_id"].ToInteger();
                decimal num = goodsItem["num"].ToDecimal(0);
                string remark = goodsItem["remark"].ToString();
                addTradeGoods(spec_id, num, remark);
            }
        }

        [Click("#btn_delete_rule")]
        void OnDeleteRule()
        {
            int layoutId = Q("#split_list").IntegerValue;
            // An id of 0 or less means no rule is selected.
            if (layoutId <= 0)
            {
                Alert("请选择要删除的策略");
                return;
            }
            if (Confirm("确认要删除吗？") == false)
            {
                return;
            }
            // After deletion, the goods list is cleared and the rule list is refreshed so the
            // removed rule disappears.
            DB.Exec("cfg_user_data_rule_delete", layoutId);
            Q("#goods_list").ListViewClear();
            Q("#split_list").Xcall("refresh");
        }
    }
}
