/*
 * Creates or edits one virtual warehouse and the physical warehouses linked to it. A warehouseId
 * key in args means edit mode, where the number field becomes readonly and the header and links
 * load from the database. Links are added through WarehouseSelectWindow, removed by marking, and
 * on save sent as a staged list of entries before the insert or update procedure runs. An error
 * list opened on failure is kept in errorWin and closed when this window unloads.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Control;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(
    View = "setting/basic/warehouse/virtual_warehouse_detail.html",
    Title = "虚拟仓设置",
    Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZE,
    Width = 900,
    Height = 650)]
    partial class VirtualWarehouseEditWindow : BaseWindow<Dictionary<string, object>>
    {
        private ErrorListWindow errorWin = null;
        public VirtualWarehouseEditWindow()
        {
        }

        #region 事件处理

        protected override void OnLoad()
        {
            // Only a positive id loads the saved header and links and locks the number field.
            if (args.ContainsKey("warehouseId"))
            {
                int warehouseId = args["warehouseId"].ToInteger();
                if (warehouseId > 0)
                {
                    Field("virtual_warehouse_no").SetAttr("readonly", string.Empty);
                    Q("#warehouse_info").DbBind("sys_virtual_warehouse_get", warehouseId);
                    Q("#warehouse_list").DbBind("sys_virtual_warehouse_relationship_get", warehouseId);
                }
            }
        }

        protected override void OnUnload()
        {
            // A DbException while closing the error list is swallowed so unloading still clears
            // errorWin.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            this.errorWin = null;
        }

        [Click("#btn_add_warehouse")]
        void OnClickAddWarehouse()
        {
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            queryParams["multiple"] = 1;
            // The selector runs in multi-select mode and on result 1 leaves the chosen ids in
            // queryParams["recIds"]; they are staged so sys_warehouse_get_list returns their rows.
            if (DoModal<WarehouseSelectWindow, Dictionary<string, object>>(null, queryParams) == 1)
            {
                List<long> recIds = (List<long>)queryParams["recIds"];
                DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
                RowSet rs = DB.Rows("sys_warehouse_get_list");
                foreach(Row row in rs)
                {
                    string warehouse_no = row["warehouse_no"].ToString();
                    // Warehouses already listed, matched by warehouse_no data, are skipped, so
                    // picking one twice adds a single row.
                    if(Q(string.Format("#warehouse_list > tr[data-warehouse_no={0}]", warehouse_no)) != null)
                    {
                        continue;
                    }
                    Element warehouseElement = Q("#warehouse_list_temp > tr").Clone();
                    // New rows get changed=1 and no rec_id, so save sends them as entries with id
                    // 0.
                    warehouseElement.AppendTo(Q("#warehouse_list")).Bind(row).SetAttr("changed", 1).SetData("warehouse_no", warehouse_no);
                }
            }
        }

        [Click("#btn_del_warehouse")]
        void OnClickDelWarehouse()
        {
            // Only checks that at least one row is checked before asking for confirmation.
            Element warehouse_list = Q("#warehouse_list > tr:checked");
            if (warehouse_list == null)
            {
                Alert("请选择要删除的仓库！");
                return;
            }
            if(!Confirm("确定要删除选中的仓库吗？"))
            {
                return;
            }

            bool errorFlag = false;
            Q("#warehouse_list").ForEach(element =>
            {
                //1)有rec_id的记录，隐藏该记录并取消勾选
                if (element.RecId() > 0)
                {
                    // Saved links are only marked deleted and unchecked, keeping their rec_id for
                    // the delete entry on save.
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                //2)没有rec_id的记录，直接从页面删除
                else
                {
                    // Unsaved rows are tagged and destroyed after the loop, once the number check
                    // below has passed.
                    element.SetAttr("bDeleted", 1);
                }
                // A checked row whose number equals the virtual warehouse number must stay linked.
                if(element.Field("warehouse_no").StringValue == Q("[field='virtual_warehouse_no']").StringValue)
                {
                    errorFlag = true;
                }
            }, "tr:not(.header):checked");
            // In edit mode the list is rebound from the saved links instead of applying this
            // deletion; in add mode the flag is ignored and tagged rows are destroyed.
            if(errorFlag && args.ContainsKey("warehouseId"))
            {
                Alert("必须保留与虚拟仓编号一致的实体仓");
                Q("#warehouse_list").DbBind("sys_virtual_warehouse_relationship_get", args["warehouseId"].ToInteger());                
                return;
            }
            S("#warehouse_list tr[bDeleted]").Destroy();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            //1.校验合法性
            if (!Validate())
            {
                return;
            }

            if(Q("#warehouse_list").AllRowsId().Count == 0)
            {
                Alert("虚拟仓必须关联相应的实体仓，请点击[添加仓库]进行添加!");
                return;
            }

            //2.新增\编辑通路
            List<object> detailParams = new List<object>();
            //2.1.删除记录
            Q("#warehouse_list").ForEach(element =>
            {
                // Deleted saved links become [rec_id, empty params, 1]; marked rows without rec_id
                // are skipped.
                long recId = element.RecId();
                if (recId == 0)
                {
                    return;
                }
                detailParams.Add(new object[] { 
                    element.RecId(),
                    string.Empty,
                    1
                            });
            }, "tr[deleted]");

            //2.2.编辑记录
            Q("#warehouse_list").ForEach(element =>
            {
                long recId = element.RecId();
                Dictionary<string, object> infos = new Dictionary<string, object>();
                infos["warehouse_no"] = element.Field("warehouse_no").StringValue;
                // Changed, undeleted rows become [rec_id, params, 0]; a newly added row gives [0,
                // params, 0].
                detailParams.Add(new object[] { 
                recId,
                ToQueryParam(infos), 
                0 
                        });
            }, "tr[changed]:not([deleted])");

            RowSet rs = null;

            //3.编辑\创建虚拟仓库
            try
            {
                // This staging call is the only way the link entries reach the insert or update
                // procedure, so it runs first.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                string queryParams = ToQueryParam(Q("#warehouse_info").Inputs());

                if (args.ContainsKey("warehouseId"))//edit
                {
                    bool is_disabled = Q("#warehouse_info").Field("is_disabled").BoolValue;
                    int warehouseId = args["warehouseId"].ToInteger();
                    // Disabling a warehouse that still has saved links asks first; declining
                    // returns without saving.
                    if(is_disabled)
                    {
                        RowSet rsRel = DB.Rows("sys_virtual_warehouse_relationship_get", warehouseId);
                        if(rsRel.Count > 0 && !Confirm("虚拟仓已经关联实体仓，是否依然停用？"))
                        {
                            return;
                        }
                    }
                    rs = DB.Rows("sys_virtual_warehouse_update", queryParams, warehouseId);
                }
                else//add
                {
                    rs = DB.Rows("sys_virtual_warehouse_insert", queryParams);
                }

                // Returned rows are errors; they open in an error list kept in errorWin, and this
                // dialog stays open.
                if (rs.Count > 0)//存在错误
                {
                    errorWin = ErrorListWindow.Show(this,
                        new ErrorListParams()
                        {
                            Title = "保存虚拟仓失败",
                            Head = new TupleList()
                {
                    {"warehouse_no","仓库编号"},
                    {"error_msg","错误原因"}
                }, Rows = rs
                        }
                        );
                }
                else//保存成功，退出窗口
                {
                    Alert("保存成功");
                    EndDialog(1);
                }
            }
            catch (DbException ex)
            {
                // Unique-key violations on name or number are mapped to readable messages.
                ShowException(ex, new Dictionary<string, string>(){
                    {"UK_sys_virtual_warehouse_name","虚拟仓名不能重复"},
                    {"UK_sys_virtual_warehouse_no","虚拟仓编号不能重复"}
                });
            }
        }
        #endregion
    }
}
