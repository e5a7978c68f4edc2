/*
 * Windows for editing a virtual goods owner and its linked real owners, picking owners, querying
 * stock by original owner, mapping consumables to goods, and viewing automation-task stock. The
 * edit window opens child dialogs through DoModal and reads their results back from the same
 * dictionary it passed in: "old"/"new" for the relationship editor, and "recIds" for the owner
 * picker. A dialog's result counts only when it returns 1. Lists of ids or rows are handed to
 * sys_import_tmp as JSON just before the call that uses them. In the owner list, the row
 * attributes changed, deleted and bDeleted record pending edits until OnSave turns them into one
 * detail payload.
 */
using System;
using System.Collections.Generic;


using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    //虚拟货主编辑窗口
    [Window(
       View = "setting/basic/goods_owner/virtual_goods_owner_detail.html",
       Title = "虚拟货主设置",
       Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME,
       Width = 900,
       Height = 650
    )]
    public class VirtualOwnerEditWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Set only by OnSave when a save returns error rows, so that OnUnload can close that error
        /// window along with this one; it is null otherwise.
        /// </summary>
        ErrorListWindow errorWin;
        public VirtualOwnerEditWindow() :
            base()
        {
        }

        protected override void OnLoad()
        {
            // Without virtual_owner_id the window is in add mode: nothing is loaded here, and
            // OnSave later calls the insert query instead of the update.
            if (args.ContainsKey("virtual_owner_id"))//修改的情况
            {
                int virtual_owner_id = args["virtual_owner_id"].ToInteger();
                // Only a positive id binds the header block and the linked owner rows; both
                // queries are keyed by the same id.
                if (virtual_owner_id > 0)
                {
                    //编辑虚拟货主的时候，虚拟货主编号不可修改
                    Q("[field='owner_id']").SetState(ElementState.STATE_DISABLED, 0);
                    Q("#owner_info").DbBind("sys_virtual_owner_get", virtual_owner_id);
                    Q("#owner_list").DbBind("sys_virtual_owner_relationship_get", virtual_owner_id);

                }
            }
        }

        //选择虚拟货主名称，展示开通的货主列表信息
        [SelectChanged("[qp='owner_id']")]
        void OnSelectChangedOwnerList(Element e)
        {
            // Picking an owner rebinds the whole #owner_info block from sys_goods_owner_get2 with
            // the selected integer value, replacing header fields already shown.
            Q("#owner_info").DbBind("sys_goods_owner_get2", e.IntegerValue);
        }


        //销毁错误窗口
        protected override void OnUnload()
        {
            // A DbException while ending the error window is swallowed so unloading carries on;
            // errorWin is cleared afterwards either way.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog();
                }
            }
            catch (DbException)
            {

            }
            errorWin = null;
        }

        //编辑货主关联关系
        [Click("#btn_modify_owner")]
        void OnClickModifyOwner()
        {
            if (Q("#owner_list").ChildrenCount <= 0)
            {
                Alert("关联货主列表为空，请添加后再修改", false, "云仓WMS");
                return;
            }

            //获取旧货主数据
            List<Dictionary<string, Object>> ownerList = new List<Dictionary<string, Object>>();
            // Only live rows are collected: the selector skips the header row and rows marked
            // deleted. The eight keys are what the relationship editor receives for each row.
            Q("#owner_list").ForEach(element =>
            {
                Dictionary<string, Object> row = new Dictionary<string, Object>();
                row["owner_no"] = element.Field("owner_no").GetValue();
                row["short_name"] = element.Field("short_name").GetValue();
                row["full_name"] = element.Field("full_name").GetValue();
                row["address"] = element.Field("address").GetValue();
                row["remark"] = element.Field("remark").GetValue();
                row["is_update_goods"] = element.Field("is_update_goods").GetValue();
                row["is_bind_goods"] = element.Field("is_bind_goods").GetValue();
                row["is_disabled"] = element.Field("is_disabled").GetValue();
                ownerList.Add(row);
            }, "tr:not(.header):not([deleted])");

            // The same dictionary goes into the dialog and is read after it closes: "old" goes in,
            // and the result is read back under "new".
            Dictionary<string, List<Dictionary<string, Object>>> paras = new Dictionary<string, List<Dictionary<string, Object>>>();
            paras["old"] = ownerList;

            //获取新
            if (DoModal<OwnerRelationshipEditWindow, Dictionary<string, List<Dictionary<string, Object>>>>(null, paras) != 1)
            {
                return;
            }


            // Each returned owner is matched to its table row by data-owner_no, rebound with the
            // new values and flagged changed, so OnSave sends it as an update; no rows are added
            // here.
            foreach (var newOwner in paras["new"])
            {
                string owner_no = newOwner["owner_no"].ToString();
                Element matchElement = Q(string.Format("#owner_list > tr[data-owner_no='{0}']", owner_no));
                matchElement.Bind(newOwner)
                            .SetAttr("changed", 1);
            }
        }

        //添加货主关联关系
        [Click("#btn_add_owner")]
        void OnClickAddOwner()
        {
            Dictionary<string, Object> paras = new Dictionary<string, Object>();
            // multiple=1 keeps OwnerSelectWindow in multi-select mode; on OK it leaves the chosen
            // ids under "recIds".
            paras["multiple"] = 1;
            //出现选择对话框
            if (this.DoModal<OwnerSelectWindow, Dictionary<string, Object>>(null, paras) != 1)
            {
                return;
            }
            List<long> recIds = (List<long>)paras["recIds"];
            // The chosen ids go to sys_import_tmp as JSON right before sys_owner_get_list, which
            // gets no arguments of its own, so these two calls keep this order.
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
            RowSet rs = DB.Rows("sys_owner_get_list");
            foreach (Row row in rs)
            {
                string owner_no = row["owner_no"].ToString();
                Element matchElement = Q(string.Format("#owner_list > tr[data-owner_no={0}]", owner_no));
                // An owner already in the list is skipped, so adding the same owner twice still
                // leaves one row.
                if (matchElement != null)
                {
                    continue;
                }

                // New rows start with all three flags as 否, which OnSave sends as 0.
                row["is_update_goods"] = "否";
                row["is_bind_goods"] = "否";
                row["is_disabled"] = "否";

                // Each new row is cloned from the #owner_list_temp template and given
                // data-owner_no, so later lookups by owner number find it. It is also flagged
                // changed so OnSave includes it.
                Element dupek = Q("#owner_list_temp > tr").Clone();
                dupek.AppendTo(Q("#owner_list"));
                dupek.Bind(row)
                        .SetData("owner_no", owner_no)
                        .SetAttr("changed", 1);
            }
        }

        //删除货主关联关系
        [Click("#btn_del_owner")]
        void OnClickDelOwner()
        {
            // This only checks that some row is checked; the loop below then handles every checked
            // non-header row.
            Element selected = Q("#owner_list > tr:checked");
            if (selected == null)
            {
                Alert("请选择要删除的货主！", false, "云仓WMS");
                return;
            }
            if (!Confirm("确定要删除选中的货主吗？", "云仓WMS"))
            {
                return;
            }
            bool errorFlag = false;
            Q("#owner_list").ForEach(element =>
            {
                // Rows with a positive RecId stay in the table marked deleted and unchecked, so
                // OnSave can send a delete for them. Other rows only get bDeleted and are removed
                // from the table below.
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty)
                           .SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
                //如果删除的是虚拟当前的货主 需要报错
                if (element.Field("owner_no").StringValue == Q("[field='virtual_owner_no']").StringValue)
                {
                    errorFlag = true;
                }
            }, "tr:not(.header):checked");

            //是否删除了与虚拟货主编号一致的实体货主
            if (errorFlag && args.ContainsKey("virtual_owner_id"))
            {
                Alert("必须保留与虚拟货主编号一致的实体货主", false, "云仓WMS");
                Q("#owner_list").DbBind("sys_virtual_owner_relationship_get", args["virtual_owner_id"].ToInteger());
            }
            else
            {
                Destroy(S("#owner_list tr[bDeleted]"));
            }
        }

        //保存
        [Click("#btn_save")]
        void OnSave()
        {
            // The checks run in order: form validation, then a chosen owner, then at least one row
            // id in the list. Any failure stops before anything is sent.
            if (!Validate())
            {
                return;
            }
            if (Q("[field='owner_id']").IntegerValue <= 0)
            {
                Alert("货主名称不得为空或无，请选择后重试！", false, "云仓WMS");
                return;
            }
            if (Q("#owner_list").AllRowsId().Count == 0)
            {
                Alert("虚拟货主必须关联相应的实体货主，请点击[添加货主]进行添加!", false, "云仓WMS");
                return;
            }
            //明细列表参数
            List<Object> detailParams = new List<object>();

            // The detail payload is a list of [recId, params, deleted] triples. A row marked
            // deleted with a nonzero RecId becomes [recId, "", 1]; one with RecId 0 is skipped,
            // because it was never stored.
            Q("#owner_list").ForEach(elemnet =>
            {
                long recId = elemnet.RecId();

                if (recId == 0)//新增操作
                {
                    return;
                }

                int deleted = 1;
                detailParams.Add(new Object[] { elemnet.RecId(), string.Empty, deleted });
            }, "tr[deleted]");

            // Changed rows that are not deleted become [recId, query string, 0]. Each flag is 0
            // for the text 否 and 1 for any other text. Example: a row showing 否/是/否 sends
            // is_update_goods 0, is_bind_goods 1, is_disabled 0.
            Q("#owner_list").ForEach(elemnet =>
                {
                    long recId = elemnet.RecId();
                    Dictionary<string, Object> rowData = new Dictionary<string, object>();
                    rowData["owner_no"] = elemnet.Field("owner_no").StringValue;
                    rowData["is_update_goods"] = elemnet.Field("is_update_goods").StringValue == "否" ? 0 : 1;
                    rowData["is_bind_goods"] = elemnet.Field("is_bind_goods").StringValue == "否" ? 0 : 1;
                    rowData["is_disabled"] = elemnet.Field("is_disabled").StringValue == "否" ? 0 : 1;
                    int deleted = 0;
                    detailParams.Add(new Object[] { recId, ToQueryParam(rowData), deleted });
                }, "tr[changed]:not([deleted])");


            RowSet errorRs = null;
            try
            {


                // The detail triples go through sys_import_tmp before the header update or insert,
                // which receive only the header params and id, so this call stays first.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                //保存头信息
                string queryParams = ToQueryParam(Q("#owner_info").Inputs("[field]:not([not_update]):not([not_insert])"));
                //编辑
                if (args.ContainsKey("virtual_owner_id"))
                {
                    //判断是否有关联货主
                    bool isDisabled = Q("#owner_info").Field("is_disabled").BoolValue;
                    int virtual_owner_id = args["virtual_owner_id"].ToInteger();
                    // The prompt appears only when the disabled box is checked and the owner still
                    // has stored relationships. Declining unchecks the box and returns without
                    // saving, although sys_import_tmp has already run by then.
                    if (isDisabled)
                    {
                        RowSet tmp_rs = DB.Rows("sys_virtual_owner_relationship_get", virtual_owner_id);
                        if (tmp_rs.Count > 0)
                        {
                            if (!Confirm("虚拟货主已经关联实体货主，是否依然停用？", "云仓WMS"))
                            {
                                Q("[field='is_disabled']").SetState(0, ElementState.STATE_CHECKED);
                                return;
                            }
                        }
                    }
                    errorRs = DB.Rows("sys_virtual_owner_update", queryParams, virtual_owner_id);

                }
                else
                {
                    //新增的情况
                    errorRs = DB.Rows("sys_virtual_owner_insert", queryParams);
                }

                // Any returned row means the save failed: the rows are listed by owner number and
                // message in an error window kept in errorWin. An empty result closes the dialog
                // with 1.
                if (errorRs.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "保存虚拟货主失败",
                        Head = new TupleList() { 
                                    { "owner_no", "货主编号" },
                                    {"error_msg","错误原因"}
                                },
                        Rows = errorRs
                    });
                }
                else
                {
                    Alert("保存成功", false, "云仓WMS");
                    EndDialog(1);
                }
            }
            catch (DbException ex)
            {
                // The constraint names in the exception are mapped to messages for a duplicate
                // virtual owner name or number.
                ShowException(ex, new Dictionary<string, string>(){ 
                    {"UK_sys_virtual_owner_name","虚拟货主名不能重复"},
                    {"UK_sys_virtual_owner_no","虚拟货主编号不能重复"},
                    });
            }
        }
    }

    //选择货主窗口(可复选)
    [Window(
       View = "setting/basic/goods_owner/owner_select.html",
       Title = "选择货主",
       Width = 700,
       Height = 500
    )]
    class OwnerSelectWindow : BaseWindow<Dictionary<string, Object>>
    {

        public OwnerSelectWindow() : base() { }

        protected override void OnLoad()
        {
            //单选时，双击货主直接选择
            if (!args.ContainsKey("multiple") || args["multiple"].ToInteger() == 0)
            {
                // With no "multiple" key or a value of 0, body gets the single attribute and
                // selecting returns one owner_id. The list is then searched at once with the
                // current filters.
                Q("body").SetAttr("single", true);
            }
            OnClickSearch();
        }

        //关闭
        protected override void OnUnload()
        {
        }

        //查询
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The query string is built from the qp fields inside .flat_bar, so the list shows
            // only owners matching the filter bar.
            string queryParams = ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_list").DbBind("sys_goods_owner_query", queryParams);
        }

        //双击货主直接选择
        [DblClickTR("#owner_list")]
        [Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            var args = this.args;
            // In single mode the checked row's RecId is returned as args["owner_id"] and the
            // dialog ends; with no row checked nothing happens.
            if (!args.ContainsKey("multiple") || args["multiple"].ToInteger() == 0)
            {
                Element selected = Q("#owner_list > tr:checked");
                if (selected == null) return;
                args["owner_id"] = selected.RecId().ToInteger();
                EndDialog();
            }
            else
            {
                long lastRecId = 0;
                //双击添加到已选列表
                ForEach(element =>
                {
                    var row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    long recId = element.RecId();
                    Element matchElement = Q(string.Format("#owner_select_list > tr[rec_id={0}]", recId));
                    if (matchElement == null)
                    {
                        Element dupek = Q("#owner_select_temp > tr").Clone()
                                            .AppendTo(Q("#owner_select_list"))
                                            .Bind(row)
                                            .SetAttr("rec_id", recId);
                    }
                    else
                    {
                        Alert("货主已选择，无需重复添加。", false, "云仓WMS");
                        return;
                    }
                    lastRecId = recId;
                }, "#owner_list > tr:checked");

                // lastRecId stays 0 when nothing new was added, and then the current selection in
                // the chosen list is left as it is.
                if (lastRecId != 0)
                {
                    //只选中此次最后添加的数据
                    Q("#owner_select_list").Xcall("unselect_all");
                    Element dbElement = Q(string.Format("#owner_select_list > tr[rec_id={0}]", lastRecId));
                    dbElement.SetState(ElementState.STATE_CHECKED, 0)
                                .ScrollToView();
                }

            }
        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Every id in the chosen list is returned under "recIds", the key OnClickAddOwner
            // reads. An empty list keeps the dialog open.
            List<long> recIds = Q("#owner_select_list").AllRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择货主", false, "云仓WMS");
                return;
            }
            args["recIds"] = recIds;
            EndDialog();
        }

        //删除货主
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            // The selected ids are used only to check that something is chosen; the removal below
            // acts on the checked rows.
            List<long> recIds = Q("#owner_select_list").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择删除的货主!", false, "云仓WMS");
                return;
            }

            if (!Confirm("确定要删除该货主吗？", "云仓WMS"))
            {
                return;
            }

            Q("#owner_select_list > tr:checked").Destroy();
        }

        //清空
        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (!Confirm("确定要清空选择的货主吗？", "云仓WMS"))
            {
                return;
            }
            // Clearing takes out every chosen owner at once, after confirmation.
            Q("#owner_select_list").ListViewClear();
        }

    }



    /// <summary>
    /// 功能一：原货主库存数据查询窗口
    /// </summary>
    [Window(
       View = "stock/stock_origin_owner/stock_origin_owner.html",
       Title = "原货主库存",
       Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
       Width = 1024,
       Height = 768
    )]
    class StockOriginOwnerQueryWindow : BaseWindow<Dictionary<string, Object>>
    {
        public StockOriginOwnerQueryWindow()
            : base()
        {
        }

        /// <summary>
        /// Runs one search on load, so the paged list opens with the default filter values.
        /// </summary>
        protected override void OnLoad()
        {
            //展示初始化数据
            OnClickSearch();
        }

        //搜索原货主的库存数据
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = ToQueryParam(".flat_bar", "[qp]");
            // Results are bound page by page through stock_origin_owner_query with the filter-bar
            // params.
            Q("#goods_list").DbPageBind("stock_origin_owner_query", queryParams);
        }
    }


    /// <summary>
    /// 耗材货品映射窗口
    /// </summary>
    [Window(
       View = "consume/consume_spec_mapping.html",
       Title = "货品映射",
       Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
       Width = 1024,
       Height = 768
    )]
    public class ConsumeSpecMappingWindow : BaseWindow<Object>
    {

        Window errorWin;
        public ConsumeSpecMappingWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {

            // The log list is attached to consume_spec_mapping_log before the first search. The
            // same query name later loads a goods row's log in OnBindTab.
            Q("#goods_log_list").Xcall("attach", "consume_spec_mapping_log");
            OnClickSearch();
        }

        //搜索
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("consume_goods_mapping_query", queryParams);
        }

        //销毁错误窗口
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog();
                }
            }
            catch (DbException)
            {

            }
        }

        //点击记录绑定对应的货品
        [ClickTR("#goods_list")]
        void OnClickSpecView()
        {
            // Both a row click and a tab switch come here. With no checked row nothing is loaded;
            // otherwise the row's RecId, cast to int, is what the tab handler queries with.
            Element selected = Q("#goods_list > tr:checked");
            if (selected == null)
            {
                return;
            }
            long goods_id = selected.RecId();
            BindTab("#bottom_tabs", OnBindTab, (int)goods_id);
        }

        //切换TAB的时候查询
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickSpecView();
        }


        //绑定Tab的时候查询
        void OnBindTab(string name, Element el, int recId)
        {
            // Only the goods_log tab has content to load; any other tab name does nothing.
            switch (name)
            {
                case "goods_log":
                    el.Q("#goods_log_list").DbBind("consume_spec_mapping_log", recId);
                    break;
            }
        }


        //快速映射
        [Click("#btn_quick_mapping")]
        void OnClickQuickMapping()
        {
            // Quick mapping opens with argument 0, and the list refreshes only when that dialog
            // closes with 1.
            if (DoModal<ConsumeSpecMappingQuickWindow, int>(null, 0) == 1)
            {
                Q("#goods_list").Xcall("refresh");
            }
        }


        //更换货品映射
        [Click("#btn_chg_goods")]
        [Command("#mnu_modify")]
        void OnClickMapping()
        {
            Element selected = Q("#goods_list > tr:checked");
            if (selected == null)
            {
                return;
            }
            //自动匹配的货品不能修改
            if (selected.GetData("is_auto", 0) == 1)
            {
                Alert("自动映射的货品映射不能修改", false, "云仓WMS");
                return;
            }
            // The mapping RecId is the detail dialog's argument, which it passes to
            // consume_spec_mapping_detail and later to consume_spec_mapping.
            int recId = (int)selected.RecId();
            if (DoModal<ConsumeSpecMappingDetailWindow, int>(null, recId) == 1)
            {
                Q("#goods_list").Xcall("refresh");
            }
        }

        [Command("#mnu_disabled,#mnu_enabled")]
        void OnCommadAbled(Element e)
        {
            var recIds = Q("#goods_list").SelectedRowsId();
            if (recIds.Count == 0)
            {
                return;
            }
            bool disabled = false;
            // The direction comes from the menu item's text: exactly 停用 disables, and any other
            // text enables.
            if (e.GetText() == "停用")
            {
                disabled = true;
            }
            else
            {
                disabled = false;
            }
            if (!Confirm("确定要" + (disabled ? "停用" : "启用") + "选中的货品映射吗？", "云仓WMS"))
            {
                return;
            }
            // The selected ids go through sys_import_tmp first; consume_spec_mapping_enabled then
            // gets only the disable flag.
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
            RowSet errorRs = DB.Rows("consume_spec_mapping_enabled", disabled);
            // Error rows are shown keyed by rec_id. The list refreshes after both outcomes.
            if (errorRs.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "货品映射" + (disabled ? "停用" : "启用") + "失败原因",
                    Key = "rec_id",
                    Head = new TupleList() { 
                                    { "consume_name", "耗材名称" },
                                    {"owner_name","货主"},
                                    {"error","错误原因"}
                                },
                    Rows = errorRs
                });
            }
            else
            {
                Alert((disabled ? "停用" : "启用") + "成功", false, "云仓WMS");
            }
            Q("#goods_list").Xcall("refresh");

        }
    }


    /// <summary>
    /// 快速映射 窗口
    /// </summary>
    [Window(
       View = "consume/consume_spec_mapping_quick.html",
       Title = "自动映射",
       Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
       Width = 800,
       Height = 600
    )]
    public class ConsumeSpecMappingQuickWindow : BaseWindow<int>
    {

        public ConsumeSpecMappingQuickWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
        }

        //全选
        [Click(".btn_sel_all")]
        void OnSelectAll(Element e)
        {
            // The nearest div[name] ancestor of the clicked button locates its select widget, so
            // one handler serves every such button; without a widget nothing changes.
            Element commonOwnerEl = e.SelectParent("div[name]"
                                                  ).Q("widget[type=select]");
            if (commonOwnerEl == null)
            {
                return;
            }
            commonOwnerEl.S("option").SetState(ElementState.STATE_CHECKED);
        }

        //反选
        [Click(".btn_rsel")]
        void OnRevSelect(Element e)
        {
            Element commonOwnerEl = e.SelectParent("div[name]"
                                                  ).Q("widget[type=select]");
            if (commonOwnerEl == null)
            {
                return;
            }
            commonOwnerEl.ForEach(element =>
            {
                // Each option's checked state is flipped on its own, so checked options become
                // unchecked and the rest become checked.
                element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED);
            }, "option");
        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Owners and consumables go out as one list of [id, kind] pairs, with kind 0 for an
            // owner and 1 for a consumable. Example: owners 3 and 4 with consumable 9 send
            // [[3,0],[4,0],[9,1]]. An option without a value attribute gives id 0.
            List<Object> pars = new List<object>();
            ForEach(element =>
            {
                int ownerId = element.AttrInt("value", 0);
                if (element.GetState(ElementState.STATE_CHECKED))
                {
                    pars.Add(new int[] { ownerId, 0 });
                }
            }, "#owner_list option");

            if (pars.Count == 0)
            {
                Alert("请选择货主！", false, "云仓WMS");
                return;
            }
            List<Object> consumePars = new List<object>();
            ForEach(element =>
            {
                int consumeId = element.AttrInt("value", 0);
                if (element.GetState(ElementState.STATE_CHECKED))
                {
                    consumePars.Add(new int[] { consumeId, 1 });
                }
            }, "#consume_list option");
            if (consumePars.Count == 0)
            {
                Alert("请选择耗材！", false, "云仓WMS");
                return;
            }

            pars.AddRange(consumePars);
            DB.Exec("sys_import_tmp", JSON.Stringify(pars));
            // Any returned row is an error and keeps the dialog open so the choice can be changed.
            // An empty result closes it with 1.
            RowSet rs = DB.Rows("consume_spec_mapping_quick");
            if (rs.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "自动映射错误列表",
                    Head = new TupleList() { 
                                    { "consume_name", "耗材品名称" },
                                    {"short_name","货主"},
                                    {"error","错误原因"}
                                },
                    Rows = rs
                });
            }
            else
            {
                Alert("快速映射成功", false, "云仓WMS");
                EndDialog(1);
            }
        }
    }


    /// <summary>
    /// 耗材货品映射详细页 窗口
    /// </summary>
    [Window(
       View = "consume/consume_spec_mapping_detail.html",
       Title = "货品映射",
       Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
       Width = 380,
       Height = 500
    )]
    public class ConsumeSpecMappingDetailWindow : BaseWindow<int>
    {
        /// <summary>
        /// Holds the mapped spec loaded in OnLoad; OnClickSave overwrites it with the one picked.
        /// </summary>
        int specId;
        public ConsumeSpecMappingDetailWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // args is the mapping's RecId from the main window. The package options are loaded for
            // that row's owner before SetValue, so the current spec can be preselected among them.
            Row rs = DB.Row("consume_spec_mapping_detail", args);
            this.specId = rs["spec_id"].ToInteger();
            int ownerId = rs["owner_id"].ToInteger();
            //更换绑定映射
            Q("#package_id").DbBindSelect("goods_goods_package", ownerId);
            Q("#goods_baseinfo").Bind(rs);
            Q("#package_id").SetValue(specId, true);
        }
        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            // A value of 0 means no goods were picked, and nothing is saved.
            specId = Q("#package_id").IntegerValue;
            if (specId == 0)
            {
                Alert("请选择货品！", false, "云仓WMS");
                return;
            }
            //映射耗材货品
            DB.Exec("consume_spec_mapping", args, specId);
            Alert("映射成功", false, "云仓WMS");
            EndDialog(1);
        }
    }

    /// <summary>
    /// 自动化任务中的库存管理
    /// </summary>
    [Window(
       View = "stock/stock_warehouse_auto_mgr/warehouse_auto_task_stock_mgr.html",
       Title = "自动化仓储库存管理",
       Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
       Width = 1024,
       Height = 768
    )]
    class WarehouseAutoTaskStockMgrWindow : BaseWindow<Object>
    {
        /// <summary>
        /// These hold the filter strings last written by SetLocalCache.
        /// </summary>
        string currentOwnerIds = string.Empty;
        string currentWarehouseIds = string.Empty;

        public WarehouseAutoTaskStockMgrWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // The last warehouse and owner choices are restored from config; an empty string means
            // nothing was saved, and the widget is left as it is. The search below then writes
            // them back.
            string tmpWarehouseIds = LDB.Cfg.Get("auto_task_stock_sel_warehouse", string.Empty);
            if (tmpWarehouseIds != string.Empty)
            {
                Q("#warehouse_list").SetValue(tmpWarehouseIds);
            }

            string ownerIds = LDB.Cfg.Get("auto_task_stock_sel_owner", string.Empty);
            if (ownerIds != string.Empty)
            {
                Q("#owner_list").SetValue(ownerIds);
            }
            OnClickSearch();

        }
        protected override void OnUnload()
        {
        }

        //设置缓存
        private void SetLocalCache()
        {
            // The current string values of both lists are saved under the same keys OnLoad reads,
            // so the next opening restores them.
            currentWarehouseIds = Q("#warehouse_list").StringValue;
            currentOwnerIds = Q("#owner_list").StringValue;
            //缓存起来
            LDB.Cfg.Set("auto_task_stock_sel_warehouse", currentWarehouseIds);
            LDB.Cfg.Set("auto_task_stock_sel_owner", currentOwnerIds);
        }

        //搜索所有货品
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // An invalid number in either stock field blocks the search, and then the cache is not
            // updated either.
            if (Q(".more_search").Q("widget[qp='available_low_num'][invalid],widget[qp='low_num'][invalid]") != null)
            {
                Alert("查询条件中的库存数字不是有效数字", false, "云仓WMS");
                return;
            }

            // The fixed is_pop=5 param is joined with ';' ahead of the filter bar's qp params.
            var queryParams = ToQueryParam(new Dictionary<string, Object> { { "is_pop", 5 } });
            queryParams = queryParams + ";" + ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("stock_auto_task_query", queryParams);
            SetLocalCache();
        }

        //按商家编码批量搜索货品
        [MouseClick("#btn_stock_detail_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            Dictionary<string, Object> paras = new Dictionary<string, object>();
            paras["column_name"] = "商家编码";
            // The import dialog is asked for the 商家编码 column. Its params_list goes through
            // sys_import_tmp, and more_spec_no=1 is added next to is_pop=5 for the same query.
            if (this.DoModal<ExcelColumnImportWindow, Dictionary<string, Object>>(null, paras) != 1)
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(paras["params_list"]));
            var queryParams = ToQueryParam(new Dictionary<string, Object>() { { "more_spec_no", 1 }, { "is_pop", 5 } });
            queryParams = queryParams + ";" + ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("stock_auto_task_query", queryParams);
            SetLocalCache();
        }
    }
}
