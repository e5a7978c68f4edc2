/*
 * Moves a reallocation quantity of one stockout position line onto other positions. The
 * reallocation quantity can be edited, and the header shows how much of it the row amounts cover.
 * Row edits and auto allocation update the counters through OnChangeTr, and OnCalBasicShowData
 * recomputes them from the row sum. On confirm, changed rows are sent with sys_import_tmp, then
 * stockout_order_detail_appoint_position is called with the original line's keys from args. The
 * dialog ends with 1 only when that call returns code 0.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/select_multi_position_allocate.html", Title = "选择多货位分配货位", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 1200, Height = 800)]
    class MultiPositionAllocateWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Set only in LoadArgs, where it also fills and locks the warehouse selector and the zone
        /// list.
        /// </summary>
        int warehouseId;
        public MultiPositionAllocateWindow()
        {

        }
        protected override void OnLoad()
        {
            // readLocalCache runs first so a type passed in args wins. LoadBasicInterface runs
            // before OnSearch, whose recomputation reads the reallocation quantity.
            readLocalCache();
            LoadArgs(args);
            LoadBasicInterface(args);
            OnSearch();
        }

        /// <summary>
        /// 读取本地缓存的货位类型查询条件
        /// </summary>
        private void readLocalCache() {
            // Shares its cache key with AppointPositionAllocateWindow.
            string begin = LDB.Cfg.Get("select_multi_position_allocate_position_type");
            if (begin != string.Empty)
            {
                Q("[qp='type']").SetValue(begin);
            }
        }

        /// <summary>
        /// 更新本地缓存的货位类型查询条件
        /// </summary>
        private void setLocalCache() {
            string type = Q("[qp='type']").StringValue;
            LDB.Cfg.Set("select_multi_position_allocate_position_type", type);
        }

        private void LoadBasicInterface(Dictionary<String, Object> args)
        {
            // The detail-position id only gates the window. The bind uses stockout_id,
            // position_id, expire_date, batch_id and spec_id, and each must be present in args or
            // the lookup throws.
            if (!args.ContainsKey("stockout_order_detail_position_id"))
            {
                Alert("未选中出库货位明细，不能使用此功能！");
                return;
            }
            long stockoutId = args["stockout_id"].ToLong(), positionId = args["position_id"].ToLong();
            string expireDate = args["expire_date"].ToString();
            long batchId = args["batch_id"].ToLong(), specId = args["spec_id"].ToLong();

            Q("#basic_info").Bind("stockout_order_detail_position_get2", stockoutId, positionId, expireDate, batchId, specId);
            // At first the whole reallocation quantity is unallocated.
            Q("#not_allocate_num").SetValue(Q("[qp='reallocate_num']").GetValue());
        }

        /// <summary>
        /// Uses the same delta logic as the single-detail window, measured against the reallocation
        /// quantity, and an increase beyond the unallocated amount reverts to data-oldnum. Example:
        /// reallocate 5, allocated 3, unallocated 2. Raising a row from 1 to 4 asks for 3 and is
        /// refused.
        /// </summary>
        [EditValueChanged("#position_list [field='allocate_num']")]
        void OnEditValueChangedPositionListOnAllocateNum(Element e) {
            Element tr = e.SelectParent("tr");
            int num = tr.Field("allocate_num").IntegerValue;
            int oldNum = tr.Attr("data-oldnum")!=null ? tr.Attr("data-oldnum").ToInteger() : 0;
            if (oldNum != num)
            {
                if (oldNum > num)
                {
                    // The result of a decrease is not checked here, so data-oldnum and the header
                    // are always updated afterwards.
                    OnChangeTr(tr, oldNum - num, false);
                }
                else
                {
                    if (!OnChangeTr(tr, num - oldNum, true))
                    {
                        tr.Field("allocate_num").SetValue(oldNum);
                        SetSelection(tr, "edit[field='allocate_num']");
                        Alert("货品数量超过货品差异量，请重新输入");
                        return;
                    }
                }
            }
            tr.SetAttr("data-oldnum", num).SetAttr("changed", 1);
            SetSelection(tr, "edit[field='allocate_num']");
            OnCalBasicShowData();
        }

        /// <summary>
        /// 计算顶部显示数据
        /// </summary>
        private void OnCalBasicShowData() {
            // Unallocated is the reallocation quantity minus the row sum; OnEnsureAllocate refuses
            // a negative value.
            int allocateNum = OnCalAllocateNum();
            Q("#allocate_num").SetValue(allocateNum);
            Q("#not_allocate_num").SetValue(Q("[qp='reallocate_num']").IntegerValue - Q("#allocate_num").IntegerValue);
        }

        /// <summary>
        /// 统计货位上已经分配的数量
        /// </summary>
        /// <returns>货位上已经分配的数量</returns>
        private int OnCalAllocateNum() {
            int totalNum = 0;
            Q("#position_list").ForEach((element =>
            {
                int num = (element.Field("allocate_num").IntegerValue);  //分配数量 
                totalNum += num;
            }), "tr:not(.header):not([deleted])");
            return totalNum;
        }

        [EditValueChanged("[field='reallocate_num']")]
        void OnEditValueChangedReallocateNum(Element e)
        {
            // Editing the reallocation quantity only shifts the unallocated counter; the row
            // amounts stay as they are.
            Q("#not_allocate_num").SetValue(Q("[qp='reallocate_num']").IntegerValue - Q("#allocate_num").IntegerValue);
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
            // Works like the version in AppointPositionAllocateWindow but is bounded by the
            // reallocation quantity. Example: reallocate 5, unallocated 2 and a decrease of 1
            // lower allocated by 1 and raise unallocated to 3, which is within 5, so the result is
            // true.
            int reallocateNum = Q("[qp='reallocate_num']").IntegerValue;  //重新分配数量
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
            if (notAllocateNum < 0 || notAllocateNum > reallocateNum)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the caret to the end of the edit's text.
        /// </summary>
        private void SetSelection(Element tr, string str) {
            Element edit = tr.Q(str);
            int len = edit.StringValue.Length;
            edit.Xcall("setSelection", len, len);
        }

        private void LoadArgs(Dictionary<String, Object> args)
        {
            // This window reads warehouseId rather than warehouse_id, and the value must be a
            // boxed int for the cast to succeed.
            if (args.ContainsKey("warehouseId"))
            {
                warehouseId = (int)args["warehouseId"];
                Q("#warehouse_id").SetValue(warehouseId);
                Q("#warehouse_id").SetState(ElementState.STATE_DISABLED);
                Q("#zone_list").DbBindSelect("cfg_warehouse_zone_get_list", warehouseId);
            }
            if (args.ContainsKey("spec_id"))
            {
                Q("#spec_id").SetValue((int)args["spec_id"]);
            }
            if (args.ContainsKey("defect"))
            {
                // Presets the matching query field, so the search runs with it.
                Q("[qp='defect']").SetValue(args["defect"]);
            }
            if (args.ContainsKey("type"))
            {
                Q("[qp='type']").SetValue(args["type"]);
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // Rebinding drops every typed amount and data-oldnum, which is why it prompts when
            // anything is allocated.
            if ((Q("#allocate_num").IntegerValue > 0) && !Confirm("搜索会使已填写的分配数量丢失，是否确认搜索？"))
            {
                return;
            }
            string queryArg = ToQueryParam(".flat_bar", "[qp]");
            Q("#position_list").DbBind("cfg_warehouse_position_stock_num_query", queryArg);
            OnCalBasicShowData();
            setLocalCache();
        }

        /// <summary>
        /// Tops up checked rows in list order until nothing is unallocated. Example: available 6,
        /// allocated 1, unallocated 2 sets the row to 3 and unallocated to 0.
        /// </summary>
        [DblClickTR("#position_list")]
        [Command("#mnu_auto_allocate")]
        void OnCommandAutoAllocate()
        {
            Element selectedItem = Q("#position_list > tr:checked");
            if (selectedItem == null)
            {
                return;
            }
            Q("#position_list").ForEach(((e) =>
            {
                // This return skips the row, not the loop.
                if (Q("#not_allocate_num").IntegerValue <= 0)
                {
                    return;
                }
                if (e.Q("[field='available_num']").IntegerValue > e.Q("edit[field='allocate_num']").IntegerValue)
                {
                    int oldAllocate = e.Q("edit[field='allocate_num']").IntegerValue;
                    if (e.Q("[field='available_num']").IntegerValue - oldAllocate > Q("#not_allocate_num").IntegerValue)
                    {
                        // Adds the remainder on top of the current amount, or fills the row up to
                        // available_num, so the row never exceeds what is available.
                        e.Q("edit[field='allocate_num']").SetValue(Q("#not_allocate_num").IntegerValue + oldAllocate);
                    }
                    else
                    {
                        e.Q("edit[field='allocate_num']").SetValue(e.Q("[field='available_num']").IntegerValue);
                    }
                    // This subtracts only the added part of the row amount, and
                    // OnCalBasicShowData then recomputes the total.
                    Q("#not_allocate_num").SetValue(Q("#not_allocate_num").IntegerValue - (e.Q("edit[field='allocate_num']").IntegerValue - oldAllocate));
                }
                // Rows are marked changed even when nothing was added, so they are still
                // considered on confirm.
                e.SetAttr("changed", 1);
            }), "tr:checked");
            OnCalBasicShowData();
        }

        [Click("#btn_ensure_allocate")]
        void OnEnsureAllocate()
        {
            // Together, the checks require allocated to equal the reallocation quantity, which in
            // turn may not exceed the stockout quantity. Reallocate must be no more than
            // allocated, and unallocated, which is reallocate minus allocated, must not be
            // negative.
            if (Q("[qp='reallocate_num']").IntegerValue > Q("[field='stockout_num']").IntegerValue) 
            {
                Alert("重新分配数量不能大于出库数量！请修改重新分配数量后重试！");
                return;
            }
            if (Q("[qp='reallocate_num']").IntegerValue > Q("#allocate_num").IntegerValue)
            {
                Alert("重新分配数量不能大于已分配数量！请修改数量后重试！");
                return;
            }
            if (Q("#not_allocate_num").IntegerValue < 0)
            {
                Alert("未分配数量不能为负数，请检查数据后重试！");
                return;
            }
            // A reallocation of zero closes with 1 without touching the database.
            if (Q("[qp='reallocate_num']").IntegerValue == 0)
            {
                EndDialog(1);
                return;
            }
            // The original line is identified by the keys passed in args, not by values read from
            // the form.
            Dictionary<String, Object> updateItem = new Dictionary<String, Object>();
            updateItem["batch_id"] = args["batch_id"];
            updateItem["spec_id"] = args["spec_id"];
            updateItem["position_id"] = args["position_id"];
            updateItem["stockout_id"] = args["stockout_id"];
            updateItem["expire_date"] = args["expire_date"];
            updateItem["reallocate_num"] = Q("[qp='reallocate_num']").IntegerValue;
            var paramsList = new List<object>(); //execSp中拼参数的集合
            // Only rows marked changed with a positive amount are sent. Each is sent as the row's
            // record id plus a query-parameter string of allocate_num, expire_date and batch_id.
            Q("#position_list").ForEach(((e) =>
            {
                if (e.Q("edit[field='allocate_num']").IntegerValue > 0)
                {
                    Dictionary<String, Object> insertItem = new Dictionary<String, Object>();
                    long recId = e.RecId();
                    insertItem["allocate_num"] = e.Q("edit[field='allocate_num']").IntegerValue; //明细货品数量 
                    insertItem["expire_date"] = e.Q("[field='expire_date']").GetValue();  //有效期
                    insertItem["batch_id"] = e.GetData("batch_id", 0);
                    paramsList.Add(new object[] { recId, Htmlayout.Window.ToQueryParam(insertItem) });
                }
            }), "tr[changed]");
            try
            {  
                // The row amounts travel only through this call, because the procedure that
                // follows receives just the header fields. A nonzero code shows its message and
                // keeps the dialog open, and so does any exception.
                DB.Exec("sys_import_tmp", JSON.Stringify(paramsList));
                var updateRow = DB.Row("stockout_order_detail_appoint_position", Htmlayout.Window.ToQueryParam(updateItem));
                if (updateRow["code"].ToInteger() != 0)
                {
                    Alert(updateRow["message"].ToString());
                    return;
                }
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }
            EndDialog(1);
        }
    }
}
