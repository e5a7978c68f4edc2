/*
 * Dialog for choosing which stock positions one stockout detail is taken from. OnLoad restores the
 * remembered position type, applies args, binds the position list, then binds the detail info and
 * sets the header counters. #allocate_num and #not_allocate_num track how much of the stockout
 * quantity is covered by row amounts. Row edits and auto allocation adjust the counters through
 * OnChangeTr, and OnCalBasicShowData recomputes them from the row sum. Saving requires full
 * coverage and writes the chosen rows back into args under the same key that load reads, so a
 * saved allocation can be reopened.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/multi_position_allocate.html", Title = "指定货位", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 1200, Height = 800)]
    class AppointPositionAllocateWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Set only in LoadArgs, where the same value also fills and locks the warehouse selector
        /// and the zone list.
        /// </summary>
        int warehouseId;
        public AppointPositionAllocateWindow()
        {

        }
        protected override void OnLoad()
        {
            // readLocalCache runs before LoadArgs so a type passed in args overrides the
            // remembered one. LoadBasicInterface runs after OnSearch because restoring saved
            // amounts needs the position rows that OnSearch binds.
            readLocalCache();
            LoadArgs(args);
            OnSearch();
            LoadBasicInterface(args);
        }

        /// <summary>
        /// 读取本地缓存的货位类型查询条件
        /// </summary>
        private void readLocalCache()
        {
            // The key is the same one MultiPositionAllocateWindow uses, so both windows share one
            // remembered position type. An empty result leaves the control's own default.
            string begin = LDB.Cfg.Get("select_multi_position_allocate_position_type");
            if (begin != string.Empty)
            {
                Q("[qp='type']").SetValue(begin);
            }
        }

        /// <summary>
        /// 更新本地缓存的货位类型查询条件
        /// </summary>
        private void setLocalCache()
        {
            // Called after every search, so the type used for the last query is the one the next
            // window opens with.
            string type = Q("[qp='type']").StringValue;
            LDB.Cfg.Set("select_multi_position_allocate_position_type", type);
        }

        private void LoadBasicInterface(Dictionary<String, Object> args) 
        {
            // Without a detail id nothing else happens: the counters are not set and no saved
            // amounts are restored.
            if (!args.ContainsKey("stockout_order_detail_id"))
            {
                Alert("未选中货品，不能使用此功能！");
                return;
            }
            Q("#basic_info").Bind("stockout_order_detail_position_get_by_detail_id", args["stockout_order_detail_id"].ToLong());

            // An allocated detail starts as fully allocated, with allocated equal to the stockout
            // quantity and unallocated 0, and then gets its saved row amounts back. Otherwise the
            // whole stockout quantity starts as unallocated.
            if(args.ContainsKey("allocate_status") && args["allocate_status"].ToString() == "是"){
                Q("#not_allocate_num").SetValue(0);
                Q("#allocate_num").SetValue(Q("[qp='stockout_num']").GetValue());
                LoadPositionListAllocateNum();
            }
            else
            {
                Q("#not_allocate_num").SetValue(Q("[qp='stockout_num']").GetValue());
                Q("#allocate_num").SetValue(0);
            }

            // Recomputes both counters from the row sum. If no saved entry matched a row, the
            // header therefore shows 0 allocated even after the branch above.
            OnCalBasicShowData();
        }

        /// <summary>
        /// 将选中货位具体信息带入货位列表
        /// </summary>
        private void LoadPositionListAllocateNum()
        {
            // Entries come from the list OnSave writes into args, with the same keys num,
            // position_id, batch_no and expire_date.
            if (!args.ContainsKey("stockout_order_detail_position_list"))
            {
                return;
            }
            List<Dictionary<String, Object>> appointPositionList = (List<Dictionary<String, Object>>)args["stockout_order_detail_position_list"];
            foreach (Dictionary<String, Object> data in appointPositionList)
            {
                string expireDate = data["expire_date"].ToString();
                string batchNo = data["batch_no"].ToString();
                string positionId = data["position_id"].ToString();
                int num = data["num"].ToInteger();
                // A row matches only on position, batch number and expiry together. Entries with
                // no matching row in the current search result are ignored.
                Element tr = Q(System.String.Format("#position_list > tr[data-position_id='{0}'][data-batch_no='{1}'][data-expire_date='{2}']", positionId,batchNo,expireDate));
                if (tr != null)
                {
                    tr.Field("allocate_num").SetValue(num);
                    // data-oldnum records the restored amount so the next edit is measured from
                    // it. changed marks the row as touched.
                    tr.SetAttr("data-oldnum", num).SetAttr("changed", 1);
                }
            }
        }

        /// <summary>
        /// Keeps the header counters in step with one row's edit by pushing the difference from
        /// data-oldnum, the last accepted value, through OnChangeTr. Example: stockout 10,
        /// allocated 6, unallocated 4. Raising a row from 2 to 7 asks for 5 more, OnChangeTr
        /// refuses, and the edit reverts to 2.
        /// </summary>
        [EditValueChanged("#position_list [field='allocate_num']")]
        void OnEditValueChangedPositionListOnAllocateNum(Element e)
        {
            Element tr = e.SelectParent("tr");
            int num = tr.Field("allocate_num").IntegerValue;
            // Rows that were never edited have no data-oldnum and count as 0.
            int oldNum = tr.Attr("data-oldnum") != null ? tr.Attr("data-oldnum").ToInteger() : 0;
            if (oldNum != num)
            {   //改变tr
                if (oldNum > num)
                {   //数量降低 
                    // If OnChangeTr rejects a decrease, the handler returns before updating
                    // data-oldnum or recomputing the header.
                    if (!OnChangeTr(tr, oldNum - num, false))
                    {
                        return;
                    }
                }
                else
                {   //数量升高 检查未分配数量是否允许分配
                    if (!OnChangeTr(tr, num - oldNum, true))
                    {
                        tr.Field("allocate_num").SetValue(oldNum);
                        SetSelection(tr, "edit[field='allocate_num']");
                        Alert("货品数量超过未分配数量，请重新输入");
                        return;
                    }
                }
            }
            // Stored only after the change is accepted, so the next edit's difference is taken
            // from this value.
            tr.SetAttr("data-oldnum", num).SetAttr("changed", 1);
            SetSelection(tr, "edit[field='allocate_num']");
            OnCalBasicShowData();
        }

        /// <summary>
        /// 计算顶部显示数据
        /// </summary>
        private void OnCalBasicShowData()
        {
            // Rebuilds the counters from scratch rather than relying on the incremental updates.
            // Allocated is the sum of row amounts, and unallocated is the stockout quantity minus
            // that sum, which can go negative; OnSave refuses a negative value.
            int allocateNum = OnCalAllocateNum();
            Q("#allocate_num").SetValue(allocateNum);
            Q("#not_allocate_num").SetValue(Q("[qp='stockout_num']").IntegerValue - Q("#allocate_num").IntegerValue);
        }

        /// <summary>
        /// 统计货位上已经分配的数量
        /// </summary>
        /// <returns>货位上已经分配的数量</returns>
        private int OnCalAllocateNum()
        {
            int totalNum = 0;
            Q("#position_list").ForEach((element =>
            {
                int num =( element.Field("allocate_num").IntegerValue);  //分配数量 
                totalNum += num;
            }), "tr:not(.header):not([deleted])");
            return totalNum;
        }

        /// <summary>
        /// 改变tr
        /// </summary>
        /// <param name="tr">货位行</param>
        /// <param name="changeNum">目标num，计算公式是当前数量→目标数量：更改前 - 更改后 运算的结果 变小：good 变大：overate</param>
        /// <param name="type">tru:增加 false:减少</param>
        /// <returns>true，成功，false失败</returns>
        private bool OnChangeTr(Element tr, int changeNum, bool type)
        {
            // Applies a delta to the header counters and reports whether it fits. An increase is
            // refused when it exceeds the unallocated amount; for example, unallocated 4 and
            // changeNum 3 give allocated +3, unallocated 1, and true. A decrease is always
            // written, and it fails only if unallocated would then exceed the stockout quantity.
            int stockoutNum = Q("[qp='stockout_num']").IntegerValue;    //出库数量
            int allocateNum = Q("#allocate_num").IntegerValue;  //已分配数量
            int notAllocateNum = Q("#not_allocate_num").IntegerValue;   //未分配数量
            if (type)
            {
                if (notAllocateNum < changeNum)   //未分配数量小于 目标差量 ，不能更改
                {
                    return false;
                }
                Q("#allocate_num").SetValue(allocateNum + changeNum);
                notAllocateNum = notAllocateNum - changeNum;
                Q("#not_allocate_num").SetValue(notAllocateNum);
            }
            else 
            {
                Q("#allocate_num").SetValue(allocateNum - changeNum);
                notAllocateNum = notAllocateNum + changeNum;
                Q("#not_allocate_num").SetValue(notAllocateNum);
            }
            // By the time this check fails, the counters have already been written.
            if (notAllocateNum < 0 || notAllocateNum > stockoutNum)
            { 
                return false;
            }

            return true;
        }

        /// <summary>
        /// Puts the caret at the end of the edit's text by selecting an empty range at its length.
        /// </summary>
        private void SetSelection(Element tr, string str) {
            Element edit = tr.Q(str);
            int len = edit.StringValue.Length;
            edit.Xcall("setSelection", len, len);
        }
       
        /// <summary>
        /// Values from args preset and lock query controls. warehouse_id and spec_id must be boxed
        /// ints, or the unboxing casts throw.
        /// </summary>
        private void LoadArgs(Dictionary<String, Object> args)
        {
            if (args.ContainsKey("warehouse_id"))
            {
                warehouseId = (int)args["warehouse_id"];
                Q("#warehouse_id").SetValue(warehouseId);
                Q("#warehouse_id").SetState(ElementState.STATE_DISABLED);
                // Zone choices are loaded only for the warehouse that was passed in.
                Q("#zone_list").DbBindSelect("cfg_warehouse_zone_get_list", warehouseId);
            }
            if (args.ContainsKey("spec_id"))
            {
                Q("#spec_id").SetValue((int)args["spec_id"]);
            }
            if (args.ContainsKey("type"))
            {
                Q("[qp='type']").SetValue(args["type"]);
            }
        }

        /// <summary>
        /// Rebinding the list replaces every row, so typed amounts and data-oldnum are lost; the
        /// prompt appears only when something is allocated. The query string is built from the [qp]
        /// controls inside .flat_bar.
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            if ((Q("#allocate_num").IntegerValue>0) && !Confirm("搜索会使已填写的分配数量丢失，是否确认搜索？"))
            {
                return;
            }
            string queryArg = ToQueryParam(".flat_bar", "[qp]");
            Q("#position_list").DbBind("cfg_warehouse_position_stock_num_query", queryArg);
            // Recomputes the header from the fresh rows, then remembers the position type.
            OnCalBasicShowData();
            setLocalCache();
        }

        /// <summary>
        /// Fills checked rows in list order until nothing is unallocated. Each row is raised toward
        /// its available quantity, by the remaining amount at most. Example: available 8, allocated
        /// 2, unallocated 3 sets the row to 5 and unallocated to 0, and every later checked row is
        /// left as it is.
        /// </summary>
        [DblClickTR("#position_list")]
        [Command("#mnu_auto_allocate")]
        void OnCommandAutoAllocate()
        {
            Element selectedItem = Q("#position_list > tr:checked");
            // Nothing happens unless at least one row is checked.
            if (selectedItem == null)
            {
                return;
            }
            Q("#position_list").ForEach(((e) =>
            {
                // Returning from the lambda skips only this row. The loop goes on, but once
                // unallocated reaches 0 every later row also stops here.
                if (Q("#not_allocate_num").IntegerValue <= 0)
                {
                    return;
                }

                int allocateNum = e.Q("edit[field='allocate_num']").IntegerValue;
                if (e.Q("[field='available_num']").IntegerValue > e.Q("edit[field='allocate_num']").IntegerValue)
                {
                    if ((e.Q("[field='available_num']").IntegerValue -  e.Q("edit[field='allocate_num']").IntegerValue) > Q("#not_allocate_num").IntegerValue)
                    {
                        e.Q("edit[field='allocate_num']").SetValue(Q("#not_allocate_num").IntegerValue + e.Q("edit[field='allocate_num']").IntegerValue);
                    }
                    else
                    {
                        e.Q("edit[field='allocate_num']").SetValue(e.Q("[field='available_num']").IntegerValue);
                    }

                    // Only the amount added to this row is taken off, because its earlier amount
                    // was already counted.
                    int diff = e.Q("edit[field='allocate_num']").IntegerValue - allocateNum;
                    Q("#not_allocate_num").SetValue((Q("#not_allocate_num").IntegerValue - diff));
                }
                // Rows are marked changed even when nothing was added to them.
                e.SetAttr("changed", 1);
            }), "tr:checked");
            OnCalBasicShowData();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Saving requires the whole stockout quantity to be allocated before the negative
            // check is reached.
            if (Q("[qp='stockout_num']").IntegerValue != Q("#allocate_num").IntegerValue) 
            {
                Alert("已分配数量不等于出库数量，请修改数量后重试！");
                return;
            }
            if (Q("#not_allocate_num").IntegerValue < 0)
            {
                Alert("未分配数量不能为负数，请检查数据后重试！");
                return;
            }
            var paramsList = new List<object>(); //execSp中拼参数的集合
            // Only rows with a positive amount are returned. Each item carries the keys
            // LoadPositionListAllocateNum reads back, with position_id taken from the row's record
            // id and batch_id defaulting to 0.
            Q("#position_list").ForEach(((e) =>
           {
               if (e.Q("edit[field='allocate_num']").IntegerValue > 0)
               {
                   Dictionary<String, Object> insertItem = new Dictionary<String, Object>();
                   insertItem["num"] = e.Q("edit[field='allocate_num']").IntegerValue; //明细货品数量 
                   insertItem["expire_date"] = e.Q("[field='expire_date']").GetValue();  //有效期
                   insertItem["batch_id"] = e.GetData("batch_id", 0);
                   insertItem["batch_no"] = e.Q("[field='batch_no']").GetValue();
                   insertItem["position_no"] = e.Q("[field='position_no']").GetValue();
                   insertItem["position_id"] = e.RecId();
                   paramsList.Add(insertItem);
               }
           }), "tr:not(.header):not([deleted])");
            // The list goes into the caller's args dictionary, replacing any earlier list, and the
            // dialog ends with 1.
            args["stockout_order_detail_position_list"] = paramsList;
            EndDialog(1);
        }
    }


}
