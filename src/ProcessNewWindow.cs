/*
 * Runs a production order form in which raw materials leave an outbound warehouse and finished
 * products enter an inbound warehouse; each row holds a per-run quantity (num) and a whole-order
 * quantity (total_num), where total_num is num times the process count. Database procedures
 * receive lists by first calling "sys_import_tmp" with a JSON array and then calling the procedure
 * that reads it, so these two calls must stay adjacent and in that order. Saved rows (rec_id > 0)
 * are soft-deleted with a "deleted" attribute and a num of 0 so that save can send them as
 * deletions, while unsaved rows are destroyed outright. The fields type, ownerId, processID and
 * status are shared by the handlers and decide which checks and queries apply. Save, submit and
 * produce all run OnCheckInputs first and then ProcessSave, which sends header and detail rows in
 * one call.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>  
    /// 生产开单
    /// </summary>  
    [Window(View = "goods/goods_process/process_new.html", Title = "生产开单", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    public class ProcessNewWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Error list opened by OnClickProducing; OnUnload closes it if it is still open.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Id of the order being edited. 0 means a new order, and ProcessSave then inserts instead
        /// of updating. It is set from args in LoadProcessInfo and from #process_info's rec_id
        /// after a successful produce.
        /// </summary>
        private int processID = 0;
        /// <summary>
        /// Id of the BOM the window was opened from, or 0. When it is positive, LoadProcessInfo and
        /// OnClickReset fill both lists from the BOM detail and read ownerId, bomName and bomFee
        /// from args.
        /// </summary>
        private int bomID = 0;
        /// <summary>
        /// Status of the loaded order. Any value other than 20 locks the editing controls in
        /// LoadProcessInfo and blocks row deletion in OnDoubleClick.
        /// </summary>
        private int status = 0;
        /// <summary>
        /// 单据类型
        /// </summary>
        private int type = 0;
        /// <summary>
        /// 货主id
        /// </summary>
        private int ownerId = 0;
        /// <summary>
        /// 屏蔽改变商品成品比例的配置开关
        /// </summary>
        private int LockGoodsProportion = 0;
        /// <summary>
        /// 波形文件库
        /// </summary>
        private WaveOut audio = new WaveOut();
        /// <summary>
        /// Read from configuration in OnLoad. PlayAudio plays its sounds only when this value is
        /// above 0.
        /// </summary>
        private int stockinoutScanBarcodeVoice;

        /// <summary>
        /// Performs no setup of its own; loading happens in OnLoad.
        /// </summary>
        public ProcessNewWindow() : base()
        { }
        /// <summary>
        /// 显示窗口
        /// </summary>
        protected override void OnLoad()
        {
            //虚拟货主管理
            bool virtualOwnerManage = DB.Cfg.Get("virtual_owner_manage", false);
            // With virtual owner management on, the origin owner block is shown, and later steps
            // look up the origin owner's stock for this order.
            if (virtualOwnerManage)
            {
                Q("#origin_owner").SetStyleAttr("display", "block");
                Q("#owner_id").DbBindSelect("sys_goods_owner_not_origin");
            }
            //屏蔽改变商品成品比例的配置开关

            LockGoodsProportion = DB.Cfg.Get("process_check_block_goods_proportion", 0);
            // With the lock on, every control that adds rows (the add buttons, copy, list menus
            // and barcode entry) is disabled. The existing rows' quantities are made read-only
            // separately in SetNumReadOnlyByConfig.
            if (LockGoodsProportion.ToBool())
            {
                S("#btn_add,#btn_add_product,#btn_copy,#material_menu,#product_menu,#edt_barcode_material,#edt_barcode_product").SetState(ElementState.STATE_DISABLED);
            }
            // Read before the args branch, so a new order starts with the page's default type.
            // LoadProcessInfo may replace it with the stored order's type or the BOM's type.
            type = Q("[field='process_type']").IntegerValue;
            // args is present only when the window is opened with a processID or a bomID.
            // SetNumReadOnlyByConfig must run after LoadProcessInfo so that the rows it binds are
            // locked as well.
            if (args != null)
            {
                LoadProcessInfo();
                SetNumReadOnlyByConfig();
            }
            // At this point #owner_id may hold the loaded order's owner. The origin owner choices
            // depend on that owner, so they are rebound here.
            if (Q("#owner_id").GetValue() != null)
            {
                ownerId = Q("#owner_id").GetValue().ToInteger();
                Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", ownerId);
                //根据单号查询原始货主，并选中
                if (virtualOwnerManage && processID != 0)
                {
                    // Stages the single order id in sys_import_tmp, which goods_process_cur_select
                    // reads next. The same pairing appears in LoadProcessInfo.
                    DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(new int[] { processID }));
                    Row allot = DB.Row("goods_process_cur_select");
                    Q("#origin_owner_id").SetValue(allot["origin_owner_id"], true);
                    // Calls the change handler directly after selecting the stored origin owner,
                    // so that the material rows' origin_available_num matches that owner.
                    OnOriginOwnerChange();
                }
            }

            // Read once per load, so a configuration change takes effect only when the window is
            // reopened.
            stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", 0);
            try
            {
                // The keys 's' and 'f' are the names that PlayAudio later plays for a successful
                // or a failed barcode scan.
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }
            catch (Exception)
            {
                // Clearing audio makes PlayAudio and OnUnload skip sound handling for the rest of
                // the window's life. The alert is the only sign that loading failed.
                audio = null;
                Alert("打开WAV文件失败");
            }
            Q("#material_list").Xcall("attach", new object[] { "goods_process_get_produce_info" });

            // The temporary-position menus list positions of the currently selected warehouses.
            // OnChangeWarehouse rebinds them whenever a warehouse changes.
            Q("#mnu_stockout_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", new object[]{Q("#sel_outware").IntegerValue, 1});
            Q("#mnu_stockin_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", new object[] { Q("#sel_inware").IntegerValue, 1 });
        }
        /// <summary>
        /// 原料表数据业务类型与货主切换
        /// </summary>
        [SelectChanged("#origin_owner_id")]
        private void OnOriginOwnerChange()
        {
            /**
             * 先移除原料列表中货品
             * 根据货主查询可用数量，并附值到已添加原料列表
             * 再将货品重新添加原料列表，实现可用数重新获取
             * 说明配置为可用数
             */
            //当前生产的货主选择
            int originOwnerId = Q("#origin_owner_id").IntegerValue;
            // Collects one [spec_id, defect, 0] triple for each material row, deleted rows
            // included, which is the layout origin_stock_spec_get reads from sys_import_tmp.
            List<object> detailParams = new List<object>();
            this.ForEach((element) =>
            {
                detailParams.Add(new object[] { 
                    element.GetData("spec_id",0),
                    element.GetData("defect",0),
                    0
                });
            }, "#material_list>tr:not(.header)");
            //查询可用数
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
            // Asks for the available quantities held by the chosen origin owner in the outbound
            // warehouse, one result row per spec and defect pair.
            RowSet originSpecRows = DB.Rows("origin_stock_spec_get", new object[]
            {
                originOwnerId,
                Q("#sel_outware").IntegerValue
            });

            int specId = 0;
            int defect = 0;
            Element lastTr = null;
            //重新获取原料数据，并刷新数据
            Element materialTr = Q("#material_list");
            // Each result row writes its origin_available_num into every material row with the
            // same spec and defect. For example, rows for spec 5 with defect 0 and defect 1 each
            // receive their own value.
            foreach (Row row in originSpecRows)
            {
                specId = row["spec_id"].ToInteger();
                defect = row["defect"].ToInteger();
                this.ForEach((element) =>
                {
                    element.Q("[field='origin_available_num']").SetValue(Session.Transform("goods_count", row["origin_available_num"].ToString()), true);
                    lastTr = element;
                }, string.Format("#material_list>tr[data-spec_id={0}][data-defect={1}]", specId, defect));
            }
            // lastTr is only used to tell whether any row was updated. When nothing matched, the
            // list selection is left unchanged.
            if (lastTr != null)
            {
                materialTr.Xcall("unselect_all");
            }
        }
        /// <summary>
        /// 根据配置设置数量的可编辑性
        /// </summary>
        private void SetNumReadOnlyByConfig()
        {
            //屏蔽改变商品成品比例的配置开关
            if (LockGoodsProportion.ToBool())
            {
                // This affects only rows that exist now. Rows added later come from templates, so
                // every path that adds rows calls this method again.
                S("#material_list > tr > td > edit[field='num']").SetState(ElementState.STATE_READONLY);
                S("#product_list > tr > td > edit[field='num']").SetState(ElementState.STATE_READONLY);
            }
        }
        /// <summary>
        /// 不保存窗口
        /// </summary>
        protected override void OnUnload()
        {
            // audio is null when loading the sounds failed in OnLoad, so the check keeps Close
            // from being called on nothing.
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
            try
            {
                // A database error raised while the error list closes is ignored, so that
                // unloading the window still completes.
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {

            }
            // Cleared so that a later unload does not close the same list a second time.
            errorWin = null;
        }
        /// <summary>
        /// 加载货品信息
        /// </summary>
        private void LoadProcessInfo()
        {
            // args must contain both processID and bomID. A missing key makes the dictionary
            // lookup throw before anything is shown.
            processID = args["processID"].ToInteger();
            bomID = args["bomID"].ToInteger();

            // The order type cannot be changed for an order loaded here. The BOM branch below
            // re-enables it.
            Q("#process_info widget[field='process_type']").SetState(ElementState.STATE_DISABLED);
            //进入生产管理，查看某一订单信息（未生产提交）
            if (processID > 0)
            {
                // Editing an existing order: the stored header is loaded into the info and header
                // rows, and both lists are then loaded from the database.
                Element infoTr = Q("#process_info");
                Element headerTr = Q("#header");
                //公共部分
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(new int[] { processID }));
                // Reads the order staged by the previous call. The row carries status,
                // process_type, the warehouse ids and process_count.
                Row row = DB.Row("goods_process_cur_select");
                infoTr.Bind(row);
                headerTr.Bind(row);

                // status and type come from the stored order and replace the page defaults read in
                // OnLoad.
                status = row["status"].ToInteger();
                type = row["process_type"].ToInteger();
                object inWarehouseId = row["in_warehouse_id"];
                object outWarehouseId = row["out_warehouse_id"];
                //选择仓库时选择货主
                ownerId = Q("#owner_id").IntegerValue;
                Q("#sel_outware").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);
                Q("#sel_inware").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);

                // Both selects must be set before the DbBind calls below, because those calls pass
                // the same warehouse ids.
                Q("#sel_outware").SetValue(outWarehouseId, true);
                Q("#sel_inware").SetValue(inWarehouseId, true);
                //显示其他项
                //生产$次
                Q("#process_count").SetValue(row["process_count"].ToInteger(), true);
                //原料相关
                Q("#product_list").DbBind("goods_process_get_produce_info", type, ownerId, inWarehouseId, processID, 1);
                // The fifth argument selects the list: 1 returns the order's product rows and 0
                // its material rows. Each list reads from its own warehouse.
                Q("#material_list").DbBind("goods_process_get_produce_info", type, ownerId, outWarehouseId, processID, 0);
                //选择重置按钮
                Q("#btn_reset").SetStyleAttr("display", "none");
                //状态不是20时隐藏按钮
                if (status != 20)
                {
                    //禁用不能编辑的tr
                    Q("#process_info").SetState(ElementState.STATE_DISABLED);
                    // Any status other than 20 turns the form read-only: header, menus, toolbar,
                    // barcode inputs, add and exchange buttons, and the quantity and date fields
                    // are all locked.
                    Q("#header").SetState(ElementState.STATE_DISABLED);
                    Q("#material_menu").SetState(ElementState.STATE_DISABLED);
                    Q("#product_menu").SetState(ElementState.STATE_DISABLED);
                    Q("body .flat_bar").SetStyleAttr("display", "none");
                    Q("#edt_barcode_material").SetState(ElementState.STATE_DISABLED);
                    Q("#edt_barcode_product").SetState(ElementState.STATE_DISABLED);
                    S("#btn_add,#btn_add_product,#btn_exchg").SetStyleAttr("display", "none");
                    S("#product_list edit[field='num'],#material_list edit[field='num'],#product_list edit[field='validity_days'],#product_date").SetState(ElementState.STATE_DISABLED);
                }
                //按钮禁用
                if (type > 0)
                {
                    // Sets the no_use marker on body for types above 0 and removes it otherwise.
                    // ProcessTypeChanged keeps the same marker in step when the type changes.
                    Q("body").SetAttr("no_use", true);
                }
                else
                {
                    Q("body").RemoveAttr("no_use");
                }
            }
            //进入生产管理，从BOM单新建生产单
            if (bomID > 0)
            {
                // A new order from a BOM starts with one run. The BOM's fee and quantities then
                // give the first totals.
                Q("#process_count").SetValue(1, true);
                // Clears the disabled state set a few lines above, so the type can be chosen, and
                // then reads the chosen type for the detail queries.
                Q("#process_info widget[field='process_type']").SetState(0, ElementState.STATE_DISABLED);
                type = Q("[field='process_type']").IntegerValue;
                // args must contain ownerId, bomName, bomFee and bomRemark on this path. The owner
                // is applied before the warehouse choices are bound for it.
                Q("#owner_id").SetValue(args["ownerId"].ToInteger(), true);
                ownerId = Q("#owner_id").IntegerValue;
                Q("#sel_outware").DbBindSelect("cfg_owner_warehouse_get_byowner2", args["ownerId"].ToInteger());
                Q("#sel_inware").DbBindSelect("cfg_owner_warehouse_get_byowner2", args["ownerId"].ToInteger());
                Q("[field='bom_name']").SetValue(args["bomName"].ToString(), true);
                Q("#bom_fee").SetValue(args["bomFee"].ToDecimal(0), true);
                Q("[field='bom_remark']").SetValue(args["bomRemark"].ToString(), true);
                Q("body").RemoveAttr("no_use");
                // Warehouse 0 is passed because no warehouse is chosen yet. Argument 0 returns
                // material rows and 1 returns product rows.
                Q("#material_list").DbBind("goods_process_get_detail", type, 0, bomID, 0, 0);
                Q("#product_list").DbBind("goods_process_get_detail", type, 0, bomID, 1, 0);
                FeeTotalChange();
            }

            // Both paths end by recomputing total_num for each row and the list totals, then
            // recoloring materials whose stock falls short.
            TotalNumChange();

            MaterialListColorChange();
        }
        /// <summary>
        /// 点击弹出货位选择框
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_sel_pos_out,#btn_sel_pos_in")]
        private void OnClickSelPos(Element e)
        {
            // The button sits inside a list row. When it is not inside a row there is nothing to
            // update.
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            string selId = e.Attr("id");
            int specId = tr.GetData("spec_id",0);
            // Choosing an outbound position also refreshes that row's stock for the new position.
            // Choosing an inbound position only records it.
            if (selId.Equals("btn_sel_pos_out"))
            {
                int warehouseId = Q("[field='out_warehouse_id']").IntegerValue;
                // A position can only be picked once an outbound warehouse is chosen.
                if (warehouseId <= 0)
                {
                    Alert("请选择出库仓库");
                    return;
                }
                // show_type 1 is passed to the selector as is. On a result of 1, the selector has
                // written position_no and position_id back into this same dictionary.
                Dictionary<string, object> pars = new Dictionary<string, object>() { { "warehouseId", warehouseId },{"spec_id",specId},{"show_type",1} };
                //out_warehouse_id
                if (this.DoModal<PositionSelectWindow, Dictionary<string, object>>(null, pars, null) == 1)
                {
                    tr.Q("[field='position_no']").SetValue(pars["position_no"], true);
                    tr.SetAttr("changed", "1", true);
                    // position_out_id is what OnRefreshGoodsStock matches on and what ProcessSave
                    // sends for material rows, so it must be set before the refresh.
                    tr.SetData("position_out_id", pars["position_id"]);
                    //选中所有的货品行
                    Dictionary<string, object> specPars = new Dictionary<string, object>();
                    specPars["spec_id"] = tr.GetData("spec_id", 0);
                    specPars["position_id"] = tr.GetData("position_out_id", 0);
                    specPars["expire_date"] = "0000-00-00 00:00:00";
                    specPars["defect"] = tr.GetData("defect", 0);
                    List<object> detailParams = new List<object>();
                    // The triple [0, query string, 0] is the layout stock_spec_detail_get_stock
                    // reads from sys_import_tmp. The query string carries spec, position, expire
                    // date and defect.
                    detailParams.Add(new object[] { 
                        0,
                        Window.ToQueryParam(specPars),
                        0
                    });
                    OnRefreshGoodsStock(detailParams);
                    // The stock figures have just changed, so the red and black coloring is worked
                    // out again.
                    MaterialListColorChange();
                }
            }
            else if (selId.Equals("btn_sel_pos_in"))
            {
                int warehouseId = Q("[field='in_warehouse_id']").IntegerValue;
                if (warehouseId <= 0)
                {
                    Alert("请选择入库仓库");
                    return;
                }
                // Same selector call as the outbound branch, but only the inbound warehouse is
                // checked and no stock is refreshed.
                Dictionary<string, object> pars = new Dictionary<string, object>() { { "warehouseId", warehouseId }, { "spec_id", specId }, { "show_type", 1 } };
                //in_warehouse_id
                if (this.DoModal<PositionSelectWindow, Dictionary<string, object>>(null, pars, null) == 1)
                {
                    tr.Q("[field='position_in_no']").SetValue(pars["position_no"], true);
                    tr.SetAttr("changed", "1", true);
                    tr.SetData("position_in_id", pars["position_id"]);
                }
            }
        }
        /// <summary>
        /// 调用货品相关参数刷新库存
        /// </summary>
        /// <param name="detailParams"></param>
        private void OnRefreshGoodsStock(List<object> detailParams)
        {
            // detailParams must already hold [0, query string, 0] triples. Stock is always read
            // from the outbound warehouse, because only material rows carry stock figures.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
            RowSet rows = DB.Rows("stock_spec_detail_get_stock", Q("#sel_outware").GetValue());
            //设置库存
            foreach (Row row in rows)
            {
                int specId = row["spec_id"].ToInteger();
                int defect = row["defect"].ToInteger();
                int positionId = row["position_id"].ToInteger();
                // A row matches when spec, outbound position and defect all agree, so rows for the
                // same spec at different positions get separate figures.
                Element tr = Q(string.Format("#material_list > tr[data-spec_id={0}][data-position_out_id={1}][data-defect={2}]", specId, positionId, defect));

                // When one result row has no matching list row, the loop ends there and the result
                // rows after it are not applied.
                if (tr == null)
                {
                    return;
                }
                // quality_available_num fills stock_num and defect_available_num fills defect_num.
                // MaterialListColorChange chooses between the two by the row's defect flag.
                tr.Field("stock_num").SetValue(row["quality_available_num"].ToString(), true);
                tr.Field("defect_num").SetValue(row["defect_available_num"].ToString(), true);
            }
        }
        /// <summary>
        /// 入库仓库临时货位菜单
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_stockin_temp_position > li")]
        private void OnCommandStockinTempPosition(Element e)
        {
            // The temporary position is applied to product rows only, so an inbound warehouse must
            // be chosen first.
            if (Q("[field='in_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择入货仓库");
                return;
            }
            // The menu item's first child holds the position number shown in the list, and the
            // item's value attribute holds the position id.
            string positionNo = e.Children[0].StringValue;
            if (string.IsNullOrEmpty(positionNo))
            {
                return;
            }
            Element materialTr = Q("#product_list");

            // The selector skips only the header, so soft-deleted product rows receive the
            // position as well.
            materialTr.ForEach((element) =>
            {
                element.Field("position_in_no").SetValue(positionNo, true);
                element.SetData("position_in_id", e.AttrInt("value", 0));
                element.SetAttr("changed", "1", true);
            }, " tr:not(.header)");

        }
        /// <summary>
        /// 入货仓库拣货位菜单
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_stockin_pick_position > li")]
        private void OnCommandStockinPickPosition(Element e)
        {
            // Inbound allocation runs in the same way from this menu and from the product list
            // menu.
            stockinAllocPosition(e);
        }
        /// <summary>
        /// 商品列表拣货位菜单
        /// </summary>
        /// <param name="el"></param>
        [Command("#stockin_alloc_position > li")]
        private void OnCommanStockinAllocPosition(Element el)
        {
            stockinAllocPosition(el);
        }
        /// <summary>
        /// 进货库分配货位
        /// </summary>
        /// <param name="el"></param>
        private void stockinAllocPosition(Element el)
        {

            if (Q("[field='in_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择入货仓库");
                return;
            }
            // The menu item's value is the allocation mode passed to the procedure. Modes 1 and 9
            // return without doing anything.
            int allocMode = el.AttrInt("value", 0);
            if (allocMode == 1)
            {
                return;
            }
            if (allocMode == 9)
            {
                
                return;
            }
            Element productTr = Q("#product_list");
            // The list always holds its header row, so fewer than 2 children means there are no
            // product rows.
            if (productTr.ChildrenCount < 2)
            {
                Alert("货品列表为空,请选择货品再进行货位分配");
                return;
            }
            // The process count divides each allocated total back into a per-run num further down,
            // so a count of 0 is stopped here.
            if (Q("#process_count").DecimalValue == 0)
            {
                Alert("生产次数不能为 0");
                return;
            }
            List<object> detailParams = new List<object>();
            bool errorFlag = false;    //生产数量是否为0标志位
            // A first pass that only looks for rows with num 0, so the second pass, which changes
            // rows, starts only when every row has a quantity.
            productTr.ForEach((element) =>
            {
                if (element.Field("num").DecimalValue == 0)
                {
                    errorFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");
            if (errorFlag)
            {
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            // Each live row is sent with its whole-order quantity (total_num as num). The rows are
            // then hidden until the allocation answers, because the result rows replace them.
            productTr.ForEach((element) =>
            {
                Dictionary<string, object> goodsParams = element.Inputs("[field]:not([not_used])");
                long recId = element.RecId();

                goodsParams["spec_id"] = element.GetData("spec_id", 0);
                goodsParams["src_order_detail_id"] = element.GetData("process_id", 0);
                goodsParams["expect_num"] = 0;
                goodsParams["remark"] = string.Empty;
                goodsParams["num"] = element.Field("total_num").DecimalValue;

                decimal num = element.Field("num").DecimalValue;
                if (num != 0)
                {
                    // Saved rows, or rows tied to a source detail, are soft-deleted with their num
                    // kept in alloc_num so a failed call can restore them. Unsaved rows only get
                    // bDeleted and are destroyed once the call succeeds.
                    if (recId > 0 || element.GetData("src_order_detail_id", 0) > 0)
                    {
                        element.SetAttr("alloc_num", element.Field("num").StringValue);
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0, true);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1, true);
                    }
                }
                else
                {
                    errorFlag = true;
                }
                // With no validity days and an empty expire date, the production date is sent as
                // the expire date.
                if (goodsParams["validity_days"].ToString() == string.Empty && goodsParams["expire_date"].ToString() == "0000-00-00")
                {
                    goodsParams["expire_date"] = goodsParams["production_date"];
                }
                detailParams.Add(new object[]
                    {
                        recId,
                        Window.ToQueryParam(goodsParams),
                        0
                    });
            }, "tr:not([deleted]):not(.header)");

            if (errorFlag)
            {
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            // The header carries the owner and the inbound warehouse. It goes to the procedure
            // beside the staged detail rows.
            string headerParams = Window.ToQueryParam(new Dictionary<string, object>() { 
                {"owner_id",Q("#owner_id").GetValue()},
                {"warehouse_id",Q("#sel_inware").GetValue()}
            });
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
            RowSet rows = null;
            try
            {
                // On success the bDeleted rows are dropped for good and alloc_num is cleared. The
                // soft-deleted saved rows stay hidden unless a result row revives them below.
                rows = DB.Rows("stockin_order_alloc_position", new object[] { headerParams, allocMode });
                //清除所有源行
                S("#product_list tr[bDeleted]").Destroy();
                S("#product_list tr[alloc_num]").RemoveAttr("alloc_num");
            }
            catch (DbException ex)
            {
                // This rolls back the soft deletes made while collecting rows, with their
                // quantities.
                ForEach(element =>
                {
                    element.RemoveAttr("deleted");
                    element.Field("num").SetValue(element.Attr("alloc_num"));
                    element.RemoveAttr("alloc_num");
                }, "#product_list tr[alloc_num]");
                S("#product_list tr[bDeleted]").RemoveAttr("bDeleted");
                ShowException(ex);
                return;
            }
            int specId = 0;   //构造货品ID
            int defect = 0;   //构造残次品标志位
            int positionId = 0;  //构造货位ID
            int batchId = 0;  //生成批次号
            string expireDate = string.Empty;  //过期日期
            int errorCode = 0;
            Element productTemplate = Q("#product_template > tr");   //数据列模板
            Element lastTr = null;     //构造最后tr对象
            List<Row> errorRows = new List<Row>();
            // Each result row describes one allocated line, and a non-zero error_code sends that
            // row to the error list shown at the end.
            foreach (Row row in rows)
            {
                specId = row["spec_id"].ToInteger();     //货品ID
                defect = row["defect"].ToInteger();      // 正品残次品
                positionId = row["position_id"].ToInteger();    //货品的货位ID
                // Copies the position id into position_in_id so the bound and matched row carries
                // the inbound position.
                row["position_in_id"] = row["position_id"];
                batchId = row["batch_id"].ToInteger();     //批次ID
                expireDate = row["expire_date"].ToString();    //过期日期
                errorCode = row["error_code"].ToInteger();           //错误编号
                if(errorCode!=0){
                    errorRows.Add(row);
                }
                // The selector does not exclude deleted rows, so a saved row hidden above is
                // revived when its spec, position, batch, expire date and defect all match.
                Element tr = Q(string.Format("#product_list > tr[data-spec_id={0}][data-position_in_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", specId,
                    positionId, batchId, expireDate, defect));
                if (tr == null)
                {
                    // A new row gets rec_id 0 so save inserts it. Its per-run num is the allocated
                    // total divided by the process count. For example, 10 allocated over 4 runs
                    // gives a total_num of 10 and a num of 2.5, before the goods_count formatting.
                    Element newTr = productTemplate.Clone();
                    newTr.AppendTo(productTr, true).Bind(row, string.Empty, "goods_process_get_goods_info").SetAttr("rec_id", 0, true)
                        .SetAttr("changed", "1", true).SetData("position_in_id", positionId);

                    //调用计量单位转换
                    string num1 = Session.Transform("goods_count", newTr.Field("num").DecimalValue);
                    newTr.Field("total_num").SetValue(num1, true);
                    string num2 = Session.Transform("goods_count", num1.ToDecimal(0) / Q("#process_count").DecimalValue);
                    //最新分配的货位号
                    newTr.Field("position_in_no").SetValue(row["position_no"], true);
                    newTr.Field("num").SetValue(num2, true);
                }
                else
                {
                    // The revived row takes the result's quantity as its new total, replacing the
                    // stored value. Only revived rows become lastTr.
                    tr.RemoveAttr("deleted");
                    //调用计量单位转换
                    string num3 = Session.Transform("goods_count", row["num"].ToDecimal(0));
                    tr.Field("total_num").SetValue(num3, true);//调用计量单位转换
                    string num4 = Session.Transform("goods_count", num3.ToDecimal(0) / Q("#process_count").DecimalValue);
                    tr.Field("num").SetValue(num4, true);
                    tr.SetData("position_in_id", positionId);
                    //最新分配的货位号
                    tr.Field("position_in_no").SetValue(row["position_no"], true);
                    tr.SetAttr("changed", 1, true);
                    lastTr = tr;
                }
            }
            // New rows come from the template, so the quantity lock is applied to them again.
            SetNumReadOnlyByConfig();
            if (lastTr != null)
            {
                productTr.Xcall("unselect_all");
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
            // Rows with an error are listed by spec_no with the procedure's error_message.
            if(errorRows.Count>0){
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生产单分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList
                    {
                        {"spec_no","商家编码"},
                        {"error_message","错误原因"}
                    },
                    Rows = errorRows
                });

            }
        }
        /// <summary>
        /// 出库仓库临时货位菜单
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_stockout_temp_position > li")]
        private void OnCommandStockoutTempPosition(Element e)
        {
            // Unlike the inbound menu, the guard here checks the outbound warehouse, because the
            // position applies to material rows.
            if (Q("[field='out_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择入货仓库");
                return;
            }
            string positionNo = e.Children[0].StringValue;
            if (string.IsNullOrEmpty(positionNo))
            {
                return;
            }
            Element materialTr = Q("#material_list");
            //临时分配的数据需要重新获取原料明细
            Dictionary<string, object> dicPars = new Dictionary<string, object>();
            List<object> detailParams = new List<object>();
            // Only live material rows are moved to the temporary position and included in the
            // stock refresh.
            materialTr.ForEach((element) =>
            {
                element.Field("position_no").SetValue(positionNo, true);
                element.SetAttr("changed", "1", true);
                element.SetData("position_out_id", e.AttrInt("value", 0));
                dicPars["spec_id"] = element.GetData("spec_id", 0);
                dicPars["position_id"] = e.AttrInt("value", 0);
                dicPars["expire_date"] = "0000-00-00 00:00:00";
                dicPars["defect"] = element.GetData("defect", 0);
                detailParams.Add(new object[]
                        {
                            0,
                            Window.ToQueryParam(dicPars),
                            0
                        });
            }, "tr:not([deleted]):not(.header)");
            // Stock is refreshed for the new position, and the rows are then recolored against it.
            OnRefreshGoodsStock(detailParams);
            MaterialListColorChange();
        }
        /// <summary>
        /// 根据每个货品的可用量分配货位
        /// </summary>
        /// <param name="el"></param>
        [Command("#stockout_alloc_position > li")]
        private void OnCommanStockoutAllocPosition(Element el)
        {
            // Runs the outbound allocation for the selected menu mode.
            stockoutAllocPosition(el);
        }
        //原料列表
        private void stockoutAllocPosition(Element el)
        {

            if (Q("[field='out_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择出货仓库");
                return;
            }
            // Mode 1 returns at once. Every other mode is sent to stockout_order_alloc_position.
            int allocMode = el.AttrInt("value", 0);
            //根据自身库存分配量
            if (allocMode == 1)
            {
                return;
            }
            Element materialTr = Q("#material_list");
            // Fewer than 2 children means only the header row is present.
            if (materialTr.ChildrenCount < 2)
            {
                Alert("货品列表为空,请选择货品再进行货位分配");
                return;
            }
            //生产次数为0
            if (Q("#process_count").DecimalValue == 0)
            {
                Alert("生产次数不能为 0");
                return;
            }
            List<object> detailParams = new List<object>();
            //将明细表的数据整合成货品的表格

            List<Dictionary<string, object>> goodsParams = new List<Dictionary<string, object>>();
            bool errorFlag = false;    //生产数量是否为0标志位
            // The first pass only checks for num 0, so the second pass does not hide rows it would
            // then have to abandon.
            materialTr.ForEach((element) =>
            {
                if (element.Field("num").DecimalValue == 0)
                {
                    errorFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");
            if (errorFlag)
            {
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            // Rows for the same spec, defect and expire date are merged into one request line by
            // adding their totals. For example, two rows for spec 7 with defect 0 and totals 3 and
            // 5 become one line with num 8.
            materialTr.ForEach((element) =>
            {
                Dictionary<string, object> tmpGoodsParams = element.Inputs("[field]:not([not_used])");
                long recId = element.RecId();
                tmpGoodsParams["defect"] = element.GetData("defect", 0);
                tmpGoodsParams["spec_id"] = element.GetData("spec_id", 0);
                tmpGoodsParams["src_order_detail_id"] = element.GetData("process_id", 0);
                tmpGoodsParams["expect_num"] = 0;
                tmpGoodsParams["remark"] = string.Empty;
                tmpGoodsParams["num"] = element.Field("total_num").DecimalValue;
                // The expire date is fixed for every material row, so in practice rows merge by
                // spec and defect.
                tmpGoodsParams["expire_date"] = "0000-00-00 00:00:00";
                decimal num = element.Field("num").DecimalValue;
                if (num != 0)
                {
                    // Hiding and restoring work as in stockinAllocPosition: saved rows keep their
                    // num in alloc_num, and unsaved rows get bDeleted.
                    if (recId > 0 || element.GetData("src_order_detail_id", 0) > 0)
                    {
                        element.SetAttr("alloc_num", element.Field("num").StringValue);
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0, true);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1, true);
                    }
                }
                else
                {
                    errorFlag = true;
                }
                bool flag = false;
                //合并货品的数量
                foreach (Dictionary<string, object> dicItem in goodsParams)
                {
                    if ((dicItem["spec_id"].ToInteger() == tmpGoodsParams["spec_id"].ToInteger())
                        && dicItem["defect"].ToInteger() == tmpGoodsParams["defect"].ToInteger()
                        && dicItem["expire_date"].ToString() == tmpGoodsParams["expire_date"].ToString())
                    {
                        dicItem["num"] = dicItem["num"].ToDecimal(0) + tmpGoodsParams["num"].ToDecimal(0);
                        flag = true;
                        // Leaving the callback after a merge moves on to the next row, so a merged
                        // row is never added to goodsParams as a separate line.
                        return;
                    }
                }
                if (!flag)
                {
                    goodsParams.Add(tmpGoodsParams);
                }
            }, "tr:not([deleted]):not(.header)");

            if (errorFlag)
            {
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            foreach (Dictionary<string, object> dicParams in goodsParams)
            {
                detailParams.Add(new object[]{
                            0,
                            Window.ToQueryParam(dicParams),
                            0
                        });
            }
            // The header carries the owner and the outbound warehouse.
            string headerParams = Window.ToQueryParam(new Dictionary<string, object>() { 
                {"owner_id",Q("#owner_id").GetValue()},
                {"warehouse_id",Q("#sel_outware").GetValue()}
            });
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
            RowSet rows = null;
            try
            {
                // On success the unsaved rows are destroyed and alloc_num is cleared. On a
                // database error the catch block restores the soft-deleted rows' nums and keeps
                // the unsaved rows.
                rows = DB.Rows("stockout_order_alloc_position", new object[] { headerParams, allocMode });
                S("#material_list tr[bDeleted]").Destroy();
                S("#material_list tr[alloc_num]").RemoveAttr("alloc_num");
            }
            catch (DbException ex)
            {
                ForEach(element =>
                {
                    element.RemoveAttr("deleted");
                    element.Field("num").SetValue(element.Attr("alloc_num"));
                    element.RemoveAttr("alloc_num");
                }, "#material_list tr[alloc_num]");
                S("#material_list tr[bDeleted]").RemoveAttr("bDeleted");
                ShowException(ex);
                return;
            }
            int specId = 0;   //构造货品ID
            int defect = 0;   //构造残次品标志位
            int positionId = 0;  //构造货位ID
            int errorCode = 0;  //构造错误码
            Element materialTemplate = Q("#material_template > tr");   //数据列模板
            Element lastTr = null;     //构造最后tr对象
            List<Row> errorRows = new List<Row>();    //分配货位数量不足的错误列表

            String num = "0";
            foreach (Row row in rows)
            {
                specId = row["spec_id"].ToInteger();     //货品ID
                defect = row["defect"].ToInteger();      // 正品残次品
                positionId = row["position_id"].ToInteger();    //货品的货位ID
                // Copies the position into position_out_id so the bound row carries its outbound
                // position for matching and saving.
                row["position_out_id"] = row["position_id"];

                errorCode = row["error_code"].ToInteger();       //错误编号
                if(errorCode!=0){
                    errorRows.Add(row);
                }

                // Rows are matched by spec, outbound position and defect, deleted rows included,
                // so a result at a position already in the list fills that row.
                Element tr = Q(string.Format("#material_list > tr[data-spec_id={0}][data-position_out_id='{1}'][data-defect={2}]", specId,
                    positionId, defect
                    ));
                if (tr == null)
                {
                    // A new row takes its stock figures from available_num and
                    // defect_available_num and its per-run num from total divided by the process
                    // count.
                    Element newTr = materialTemplate.Clone();
                    //计算框要进行转换计量单位
                    num = "0";
                    newTr.AppendTo(materialTr, true).Bind(row, string.Empty, "goods_process_get_goods_info")
                        .SetAttr("rec_id", 0, true)
                        .SetAttr("changed", "1", true)
                        .SetData("position_out_id", positionId);

                    //调用计量单位转换
                    num = Session.Transform("goods_count", newTr.Field("num").DecimalValue);
                    newTr.Field("total_num").SetValue(num, true);
                    string num2 = Session.Transform("goods_count", num.ToDecimal(0) / Q("#process_count").DecimalValue);

                    newTr.Field("num").SetValue(num2, true);
                    newTr.Field("stock_num").SetValue(row["available_num"].ToString(), true);
                    newTr.Field("defect_num").SetValue(row["defect_available_num"].ToString(), true);
                    newTr.SetData("defect", defect);
                }
                else
                {
                    // A row revived here starts from 0; one already filled by an earlier result row
                    // (another batch) adds to its own total.
                    decimal baseNum = tr.AttrExists("deleted") ? 0 : tr.Field("total_num").DecimalValue;
                    tr.RemoveAttr("deleted");
                    //叠加计算框
                    //调用计量单位转换
                    num = Session.Transform("goods_count", baseNum + row["num"].ToDecimal(0));
                    tr.Field("total_num").SetValue(num, true);
                    string num3 = Session.Transform("goods_count", num.ToDecimal(0) / Q("#process_count").DecimalValue);
                    //叠加正品、残次品
                    tr.Field("num").SetValue(num3, true);
                    // A revived or reused row takes stock_num from the result's stock_num, while a
                    // new row takes it from available_num.
                    tr.Field("stock_num").SetValue(row["stock_num"].ToString(), true);
                    tr.Field("defect_num").SetValue(row["defect_available_num"].ToString(), true);
                    tr.SetData("defect", defect);
                    tr.SetData("position_out_id", positionId);
                    tr.SetAttr("changed", 1, true);
                    lastTr = tr;
                }
            }
            // Stock is refreshed for every material row at its final position, including rows that
            // stayed soft-deleted, because the selector excludes only the header.
            Dictionary<string, object> dicPars = new Dictionary<string, object>();
            List<object> detailPar = new List<object>();
            materialTr.ForEach((element) =>
            {
                dicPars["spec_id"] = element.GetData("spec_id", 0);
                dicPars["position_id"] = element.GetData("position_out_id", 0);
                dicPars["expire_date"] = "0000-00-00 00:00:00";
                dicPars["defect"] = element.GetData("defect", 0);
                detailPar.Add(new object[]
                        {
                            0,
                            Window.ToQueryParam(dicPars),
                            0
                        });
            }, "tr:not(.header)");
            // The stock refresh runs first, then the recoloring that compares total_num with the
            // refreshed stock, then the quantity lock for the new rows.
            OnRefreshGoodsStock(detailPar);
            MaterialListColorChange();
            SetNumReadOnlyByConfig();
            if (lastTr != null)
            {
                materialTr.Xcall("unselect_all");
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
            // Rows with an error are listed by spec_no and error_message.
            if(errorRows.Count>0){
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生产单分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList
                    {
                        {"spec_no","商家编码"},
                        {"error_message","错误原因"}
                    },
                    Rows = errorRows
                });

            }
        }
        /// <summary>
        /// 货主切换
        /// </summary>
        [SelectChanged("#owner_id")]
        private void OnSelectChangeOwnerId()
        {
            // The warning appears only when either list holds rows. Cancelling puts back the
            // previous owner, which is still held in the ownerId field.
            if (Q("#material_list").ChildrenCount > 1 || Q("#product_list").ChildrenCount > 1)
            {
                if (!Confirm("更改货主会清空原料和成品列表，确认更改？"))
                {
                    Q("#owner_id").SetValue(ownerId, true);
                    return;
                }
            }
            // Stock and positions depend on the owner, so both lists are emptied: saved rows are
            // soft-deleted for save to remove, and unsaved rows are destroyed.
            Q("#material_list").ForEach((element) =>
            {
                if (element.RecId().ToBool())
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                        .Field("num").SetValue(0, true);
                }
                else
                {
                    element.SetAttr("bDeleted", 1, true);
                }
            }, "tr:not(.header)");

            S("#material_list > tr[bDeleted]").Destroy();

            Q("#product_list").ForEach((element) =>
            {
                if (element.RecId().ToBool())
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                        .Field("num").SetValue(0, true);
                }
                else
                {
                    element.SetAttr("bDeleted", 1, true);
                }
            }, "tr:not(.header)");

            S("#product_list > tr[bDeleted]").Destroy();

            // Runs after the lists are emptied, so that no row refers to the old owner's
            // warehouses.
            ChangeOwner();

        }
        /// <summary>
        /// 切换货主
        /// </summary>
        private void ChangeOwner()
        {
            // The warehouse selects are rebound for the new owner and then cleared, so no
            // warehouse from the old owner stays selected.
            ownerId = Q("#owner_id").IntegerValue;
            Q("#sel_outware").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);
            Q("#sel_inware").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);
            Q("#sel_outware").SetValue(string.Empty, true);
            Q("#sel_inware").SetValue(string.Empty, true);
            // The origin owner choices depend on the owner, so they are rebound and the select is
            // refreshed.
            Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", ownerId);
            Q("#origin_owner_id").Xcall("refresh");
        }
        /// <summary>
        /// 添加BOM
        /// </summary>
        [Click("#btn_add_bom")]
        private void OnClickAddBom()
        {

            // This local ownerId is read from the field and hides the class field within this
            // method.
            int ownerId = Q("[field='owner_id']").IntegerValue;


            // An owner is required. An outbound warehouse is required only when type is 0.
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            int outWarehouseId = Q("[field='out_warehouse_id']").IntegerValue;
            if (type == 0
                && outWarehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            // The origin owner stays 0 when the select has no value. It is passed to the material
            // detail and goods queries.
            int originOwnerId = 0;
            if (Q("#origin_owner_id").GetValue() != null)
            {
                originOwnerId = Q("#origin_owner_id").IntegerValue;
            }
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            queryParams["owner_id"] = ownerId;
            // On a result of 1, the selector has written bom_id and the BOM's header values into
            // queryParams.
            if (this.DoModal<BomSelectWindow, Dictionary<string, object>>(null, queryParams, null) == 1)
            {
                //消除逻辑删除的记录
                DB.Rows("goods_bom_goods_deleted_judge", queryParams["bom_id"]);

                // The BOM's values fill the header before the lists are rebuilt.
                Q("#header").Bind(queryParams);
                object repo_in_id = Q("#sel_inware").GetValue();
                object repo_out_id = Q("#sel_outware").GetValue();

                //清板原料开单列表
                Q("#material_list").ForEach((element) =>
                {
                    if (element.RecId().ToBool())
                    {
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                            .Field("num").SetValue(0, true);
                    }
                }, "tr:not([deleted]):not(.header)");

                S("#material_list > tr:not([deleted]):not(.header)").Destroy();
                Q("#product_list").ForEach((element) =>
                {
                    if (element.RecId().ToBool())
                    {
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                            .Field("num").SetValue(0, true);
                    }
                }, "tr:not([deleted]):not(.header)");

                S("#product_list > tr:not([deleted]):not(.header)").Destroy();

                Element materialTemplate = Q("#material_template > tr");
                // Argument 0 asks for the BOM's material rows with stock from the outbound
                // warehouse and the origin owner.
                RowSet materialRow = DB.Rows("goods_process_get_detail", type, repo_out_id, queryParams["bom_id"], 0, originOwnerId);
                Element material_table = Q("#material_list");
                foreach (Row item in materialRow)
                {

                    int specId = item["spec_id"].ToInteger();
                    // A bad spec id stops the rebuild here, leaving the rows added so far in the
                    // list.
                    if (specId <= 0)
                    {
                        Alert("货品ID出错");
                        return;
                    }
                    // A soft-deleted row for the same spec is revived with the BOM quantity, so
                    // save updates it instead of inserting a duplicate.
                    Element checkTr = Q(string.Format("#material_list > tr[data-spec_id={0}][deleted]", specId));
                    if (checkTr != null)
                    {
                        checkTr.RemoveAttr("deleted");
                        checkTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", item["num"].ToString()), true);
                        checkTr.Q("[field='stock_num']").SetValue(item["stock_num"], true).ToString();
                        checkTr.Q("[field='defect_num']").SetValue(item["defect_num"], true).ToString();
                        continue;
                    }

                    // Goods details for a new row are fetched one spec at a time with the same
                    // type, warehouse and origin owner.
                    Row goodsRow = DB.Row("goods_process_get_goods_info_single", new object[] { type, repo_out_id, specId, originOwnerId });

                    Element tr = materialTemplate.Clone();
                    tr.AppendTo(material_table, true).Bind(goodsRow, string.Empty, "goods_process_get_goods_info_single")
                    .SetAttr("rec_id", 0, true).SetData("spec_id", goodsRow["spec_id"]);
                    tr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", item["num"].ToString()), true);
                    tr.Q("[field='stock_num']").SetValue(item["stock_num"], true).ToString();
                    tr.Q("[field='defect_num']").SetValue(item["defect_num"], true).ToString();
                }

                // Argument 1 asks for the BOM's product rows with the inbound warehouse, and the
                // origin owner is passed as 0.
                RowSet productitem = DB.Rows("goods_process_get_detail", type, repo_in_id, queryParams["bom_id"], 1, 0);
                Element table = Q("#product_list");
                Element productTemplate = Q("#product_template > tr");
                foreach (Row item in productitem)
                {
                    int specId = item["spec_id"].ToInteger();
                    if (specId <= 0)
                    {
                        Alert("货品ID出错");
                        return;
                    }
                    Element checkTr = Q(string.Format("#product_list >tr[data-spec_id={0}][deleted]", specId));
                    if (checkTr != null)
                    {
                        checkTr.RemoveAttr("deleted");
                        checkTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", item["num"].ToString()), true);
                        continue;
                    }
                    Row goods = DB.Row("goods_process_get_goods_info_single", type, repo_in_id, specId, 0);
                    Element tr = productTemplate.Clone();
                    tr.AppendTo(table, true).Bind(goods, string.Empty, "goods_process_get_goods_info_single")
                    .SetAttr("rec_id", 0, true).SetData("spec_id", goods["spec_id"]);
                    tr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", item["num"].ToString()), true);

                    // validate_flag 1 marks products that carry validity days. With it set, a date
                    // change works out the other date from those days instead of recomputing the
                    // days.
                    int acc = goods["validity_days"].ToInteger();
                    if (acc != 0)
                    {
                        tr.SetData("validate_flag", 1);
                        tr.Field("validity_days").SetValue(acc.ToString(), true);
                    }
                    else
                    {
                        tr.SetData("validate_flag", 0);
                        tr.Field("validity_days").SetValue(acc.ToString(), true);
                    }
                }
                // Loading a BOM resets the order to one run, then recomputes the fee, the row
                // totals and the quantity lock.
                Q("#process_count").SetValue(1, true);
                FeeTotalChange();
                TotalNumChange();
                SetNumReadOnlyByConfig();
                // Stock coloring applies only to type 0.
                if (type <= 0)
                {
                    MaterialListColorChange();
                }
            }
        }

        /// <summary>
        /// 添加成品点击
        /// </summary>
        [MouseClick("#btn_add_material_bad")]
        [Click("#btn_add_material,#btn_add_product")]
        private void OnAddGoods(Element e)
        {
            // An owner is required. When type is 0, a material add also requires an outbound
            // warehouse.
            if (Q("#owner_id").IntegerValue <= 0)
            {
                Alert("请选择货主");
                return;
            }
            int defect = 0;
            string eid = e.Attr("id");
            if (eid.Equals("btn_add_material") || eid.Equals("btn_add_material_bad"))
            {
                int outWarehouseId = Q("[field='out_warehouse_id']").IntegerValue;
                if (type == 0 && outWarehouseId <= 0)
                {
                    Alert("请选择出库仓库");
                    return;
                }
                // The "bad" material button adds rows with defect 1, meaning stock is taken from
                // the defect quantities.
                if (eid.Equals("btn_add_material_bad"))
                {
                    defect = 1;
                }
                else
                {
                    defect = 0;
                }
            }
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            queryParams["owner_id"] = Q("#owner_id").IntegerValue;
            // On a result of 1, the selector has filled two parallel lists, specids and nums, in
            // which index i of nums is the quantity for spec i.
            if (this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, queryParams, null) == 1)
            {
                List<int> specids = new List<int>();
                List<decimal> nums = new List<decimal>();
                for (int i = 0; i < (queryParams["specids"] as List<object>).Count; i++)
                {
                    int specId = (queryParams["specids"] as List<object>)[i].ToInteger();
                    object num = (queryParams["nums"] as List<object>)[i];
                    if (eid.Equals("btn_add_material") || eid.Equals("btn_add_material_bad"))
                    {
                        // A soft-deleted row with the same spec and defect is revived with the
                        // picked quantity, and its origin stock is refreshed.
                        Element materialCheckTr = Q(string.Format("#material_list > tr[data-spec_id={0}][data-defect={1}][deleted]", specId, defect));
                        if (materialCheckTr != null)
                        {
                            materialCheckTr.RemoveAttr("deleted");

                            materialCheckTr.Q("edit[field='num']").SetValue(num.ToDecimal(0).ToString(4, false), true);

                            List<object> detailParams = new List<object>();
                            //刷新库存
                            detailParams.Add(new object[]{
                                    specId,
                                    defect,
                                    0
                                });
                            OnRefreshOriginStock(detailParams);
                            continue;
                        }
                        // A live row for the same spec and defect absorbs the new quantity. For
                        // example, an existing num of 2 plus 3 picked gives 5.
                        Element materialNonCheckTr = Q(string.Format("#material_list > tr[data-spec_id={0}][data-defect={1}]", specId, defect));
                        if (materialNonCheckTr != null
                            && materialCheckTr == null)
                        {
                            materialNonCheckTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", (materialNonCheckTr.Q("edit[field='num']").DecimalValue + num.ToDecimal(0)).ToString()), true);
                            continue;
                        }
                    }
                    else
                    {
                        Element productCheckTr = Q(string.Format("#product_list > tr[data-spec_id={0}][deleted]", specId));
                        if (productCheckTr != null)
                        {
                            productCheckTr.RemoveAttr("deleted");
                            productCheckTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", num.ToDecimal(0).ToString(4, false)), true);
                            continue;
                        }
                        Element productNonCheckTr = Q(string.Format("#product_list >tr[data-spec_id={0}]", specId));
                        if (productNonCheckTr != null && productCheckTr == null)
                        {
                            productNonCheckTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", (productNonCheckTr.Q("edit[field='num']").DecimalValue + num.ToDecimal(0)).ToString()), true);
                            continue;
                        }

                    }
                    // Only specs with no matching row are gathered here for one batched goods
                    // query below.
                    specids.Add(specId);
                    nums.Add(num.ToDecimal(0));
                }

                if (specids.Count > 0)
                {
                    RowSet rows = null;
                    // Stages the new spec ids, which goods_process_get_goods_info reads.
                    DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(specids));
                    if (eid.Equals("btn_add_material") || eid.Equals("btn_add_material_bad"))
                    {
                        object out_warehouse_id = Q("#sel_outware").GetValue();
                        Element tableTr = Q("#material_list");
                        Element template = Q("#material_template > tr");
                        int originOwnerId = 0;
                        if (Q("#origin_owner_id").GetValue() != null)
                        {
                            originOwnerId = Q("#origin_owner_id").IntegerValue;
                        }
                        Element lastTr = null;
                        // The query also takes the owner, the defect flag and the origin owner.
                        // Each result row carries its own defect value, which replaces the local
                        // one.
                        rows = DB.Rows("goods_process_get_goods_info", type, out_warehouse_id, ownerId, defect, originOwnerId);
                        foreach (Row row in rows)
                        {
                            int specId = row["spec_id"].ToInteger();
                            defect = row["defect"].ToInteger();
                            Element cur_check_tr = Q(string.Format("#material_list > tr[data-spec_id={0}][data-defect={1}]", specId, defect));
                            if (cur_check_tr == null)
                            {
                                Element newTr = template.Clone();
                                newTr.AppendTo(tableTr, true).Bind(row, "spec_id", "goods_process_get_goods_info")
                                .SetAttr("rec_id", 0, true);
                                //补货数量
                                int num_indexof = specids.IndexOf(row["spec_id"].ToInteger());
                                //循环遍历查询到结果集，计算相应的数量
                                string num1 = nums[num_indexof].ToString();
                                newTr.Q("edit[field='num']").SetValue(num1, true);
                                newTr.Q("[field='stock_num']").SetValue(row["available_num"].ToString(), true);
                                newTr.Q("[field='defect_num']").SetValue(row["defect_available_num"].ToString(), true);
                            }
                            else
                            {
                                // When a row for the spec and defect already exists, it is revived
                                // and the quantity added. changed is set so the row is flagged.
                                cur_check_tr.RemoveAttr("deleted");
                                int num_indexof = specids.IndexOf(row["spec_id"].ToInteger());
                                string numNewAdd = nums[num_indexof].ToString();
                                // The picked quantity is added to the cell's, and the row is
                                // flagged as changed so that save sends it as an update.
                                string cur_num = (cur_check_tr.Q("edit[field='num']").DecimalValue + numNewAdd.ToDecimal()).ToString();
                                cur_check_tr.Field("num").SetValue(cur_num, true);
                                cur_check_tr.SetAttr("changed", 1, true);
                                lastTr = cur_check_tr;
                            }
                        }
                        if (lastTr != null)
                        {
                            tableTr.Xcall("unselect_all");
                            lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
                        }
                    }
                    else
                    {
                        object in_warehouse_id = Q("#sel_inware").GetValue();
                        Element tableTr = Q("#product_list");
                        Element template = Q("#product_template > tr");
                        // Product rows are always appended, one for each result row, and the
                        // origin owner is passed as 0.
                        rows = DB.Rows("goods_process_get_goods_info", type, in_warehouse_id, ownerId, defect, 0);
                        foreach (Row row in rows)
                        {
                            int num_indexof = specids.IndexOf(row["spec_id"].ToInteger());
                            decimal num = nums[num_indexof];
                            Element newTr = template.Clone();
                            newTr.AppendTo(tableTr, true).Bind(row, "spec_id", "goods_process_get_goods_info")
                            .SetAttr("rec_id", 0, true);

                            // Non-zero validity days set validate_flag, which the date handlers
                            // use.
                            int acc = row["validity_days"].ToInteger();
                            if (acc != 0)
                            {
                                newTr.SetData("validate_flag", 1);
                                newTr.Field("validity_days").SetValue(acc.ToString(), true);
                            }
                            else
                            {
                                newTr.SetData("validate_flag", 0);
                                newTr.Field("validity_days").SetValue(acc.ToString(), true);
                            }
                            newTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", num), true);
                        }
                    }
                }
                // Totals are recomputed after every add. Stock coloring applies only when type is
                // 0.
                TotalNumChange();
                if (type <= 0)
                {

                    MaterialListColorChange();
                }
            }
        }
        /// <summary>
        /// 双击删除窗体内容
        /// </summary>
        [DblClickTR("#material_list,#product_list")]
        [Command("#material_delete,#product_delete")]
        private void OnDoubleClick(Element e)
        {
            // With the proportion lock on, rows cannot be deleted.
            if (LockGoodsProportion.ToBool())
            {
                return;
            }

            //入护列表中删除后的截断处理方式
            Dictionary<string, object> args = this.args;
            // A loaded order whose status is not 20 cannot lose rows, which matches the read-only
            // form set in LoadProcessInfo.
            if (args != null && args.ContainsKey("processID") && args["processID"].ToInteger() > 0 && status.ToInteger() != 20)
            {
                return;
            }
            if (!Confirm("确认删除选中的货品吗？"))
            {
                return;
            }
            // The id is the menu item's for the menu commands, or the list's own id for a
            // double-click on a row.
            string eid = e.Attr("id");
            if (eid.Equals("material_delete"))
            {
                // Every checked material row is removed: saved rows are soft-deleted with num 0,
                // and unsaved rows are destroyed after the loop.
                Q("#material_list").ForEach((element) =>
                {
                    if (element.RecId() > 0)
                    {
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                            .Field("num").SetValue(0, true);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1, true);
                    }
                }, "tr:not(.header):checked");
                // Destroyed after the loop, so that removing rows cannot disturb the walk through
                // them.
                S("#material_list tr[bDeleted]").Destroy();
            }
            else if (eid.Equals("product_delete"))
            {
                Q("#product_list").ForEach((element) =>
                {
                    if (element.RecId() > 0)
                    {
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                            .Field("num").SetValue(0, true);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1, true);
                    }
                }, "tr:not(.header):checked");
                S("#product_list tr[bDeleted]").Destroy();
            }
            else
            {
                // A double-click removes only the first checked row of the list that was clicked.
                Element tr = Q(string.Format("#{0}> tr:checked:not(.header)", eid));
                if (tr == null)
                {
                    Alert("请选中要删除的货品");
                    return;
                }
                if (tr.RecId() > 0)
                {
                    tr.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                        .Field("num").SetValue(0, true);
                }
                else
                {
                    tr.Destroy();
                }
            }
            // Totals are recomputed to leave out the removed rows.
            TotalNumChange();
        }
        /// <summary>
        /// 交换货品操作
        /// </summary>
        [Click("#btn_exchg")]
        private void OnClickExchgListGoods()
        {
            if (!Confirm("交换货品会使货位清空，是否继续？"))
            {
                return;
            }
            Element materialTr = Q("#material_list");
            Element productTr = Q("#product_list");
            // Materials become products and products become materials, so each new list reads
            // stock from the warehouse it will belong to.
            object material_warehouse_id = Q("#sel_inware").GetValue();
            object product_warehouse_id = Q("#sel_outware").GetValue();
            //新数据列模板
            Element materialTemplate = Q("#material_template > tr");
            Element productTemplate = Q("#product_template > tr");
            List<object> materialParams = new List<object>();
            List<object> productParams = new List<object>();
            // Quantities are summed per spec, whatever the defect or position. For example, two
            // rows for spec 3 with nums 2 and 1 become one entry of 3.
            Dictionary<int, object> materialDic = new Dictionary<int, object>();
            Dictionary<int, object> productDic = new Dictionary<int, object>();

            materialTr.ForEach((element) =>
            {
                int specId = element.GetData("spec_id", 0);
                decimal num = element.Field("num").DecimalValue;
                if (materialDic.ContainsKey(specId))
                {
                    materialDic[specId] = num.ToDecimal(0) + materialDic[specId].ToDecimal(0);
                }
                else
                {
                    materialDic.Add(specId, num);
                }
                // Saved rows are soft-deleted and then every live row is destroyed, so only the
                // deletions of saved rows survive.
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                        .Field("num").SetValue(0, true);
                }
            }, "tr:not([deleted]):not(.header)");
            materialTr.S("tr:not([deleted]):not(.header)").Destroy();
            foreach (KeyValuePair<int, object> kv in materialDic)
            {
                // Each [spec, num, 0] triple is the layout goods_process_get_goods reads from
                // sys_import_tmp.
                materialParams.Add(new object[]
                    {
                        kv.Key,kv.Value,0
                    });
            }

            //清空成品列表，清理已经保存的数据
            productTr.ForEach((element) =>
            {
                int specId = element.GetData("spec_id", 0);
                decimal num = element.Field("num").DecimalValue;
                if (productDic.ContainsKey(specId))
                {
                    productDic[specId] = num.ToDecimal(0) + productDic[specId].ToDecimal(0);
                }
                else
                {
                    productDic.Add(specId, num);
                }
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED)
                        .Field("num").SetValue(0, true);
                }
            }, "tr:not([deleted]):not(.header)");
            productTr.S("tr:not([deleted]):not(.header)").Destroy();
            foreach (KeyValuePair<int, object> kv in productDic)
            {
                productParams.Add(new object[]
                    {
                        kv.Key,kv.Value,0
                    });
            }

            //原料转成品

            if (materialParams.Count > 0)
            {
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(materialParams));
                // The old materials are looked up as products in the inbound warehouse with origin
                // owner 0.
                RowSet rows = DB.Rows("goods_process_get_goods", type, material_warehouse_id, 0);
                foreach (Row row in rows)
                {
                    // A result without a valid spec ends the whole exchange here, before the
                    // totals are recomputed.
                    if (row["spec_id"].ToInteger() <= 0)
                    {
                        return;
                    }
                    int specId = row["spec_id"].ToInteger();
                    // A soft-deleted product row for the same spec is revived instead of adding a
                    // duplicate.
                    Element checkTr = productTr.Q(string.Format("tr[data-spec_id={0}][deleted]", specId));
                    if (checkTr != null)
                    {
                        checkTr.RemoveAttr("deleted");
                        checkTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", row["num"].ToString()), true);
                        checkTr.Q("[field='spec_id']").SetValue(specId, true);
                        checkTr.SetData("defect", 0);
                    }
                    else
                    {
                        Element tr = productTemplate.Clone();
                        tr.AppendTo(productTr, true).Bind(row, string.Empty, "goods_process_get_goods")
                        .SetAttr("rec_id", 0, true).Q("[field='num']").SetValue(Session.Transform("goods_count", row["num"].ToString()), true);
                    }
                }
            }

            //成品换做原料
            if (productParams.Count > 0)
            {
                //查询原料所用的ownerID
                int originOwnerId = 0;
                if (Q("#origin_owner_id").GetValue() != null)
                {
                    originOwnerId = Q("#origin_owner_id").IntegerValue;
                }
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(productParams));
                // The old products are looked up as materials in the outbound warehouse for the
                // selected origin owner.
                RowSet rows = DB.Rows("goods_process_get_goods", type, product_warehouse_id, originOwnerId);
                foreach (Row row in rows)
                {
                    if (row["spec_id"].ToInteger() <= 0)
                    {
                        return;
                    }
                    int specId = row["spec_id"].ToInteger();
                    // A revived material row receives the stock figures and origin quantity and is
                    // reset to defect 0.
                    Element checkTr = materialTr.Q(string.Format("tr[data-spec_id={0}][deleted]", specId));
                    if (checkTr != null)
                    {
                        checkTr.RemoveAttr("deleted");
                        checkTr.Q("edit[field='num']").SetValue(Session.Transform("goods_count", row["num"].ToString()), true);
                        checkTr.Q("[field='stock_num']").SetValue(Session.Transform("goods_count", row["stock_num"].ToString()), true);
                        checkTr.Q("[field='defect_num']").SetValue(Session.Transform("goods_count", row["defect_num"].ToString()), true);
                        checkTr.Q("[field='origin_available_num']").SetValue(Session.Transform("goods_count", row["origin_available_num"].ToString()), true);

                        checkTr.SetData("spec_id", specId);
                        checkTr.SetData("defect", 0);
                    }
                    else
                    {
                        Element tr = materialTemplate.Clone();
                        tr.AppendTo(materialTr, true).Bind(row, string.Empty, "goods_process_get_goods")
                        .SetAttr("rec_id", 0, true).Q("[field='num']").SetValue(Session.Transform("goods_count", row["num"].ToString()), true);
                    }
                }
            }
            // Totals, the quantity lock and the stock coloring are brought up to date for the new
            // lists.
            TotalNumChange();
            SetNumReadOnlyByConfig();
            if (type <= 0)
            {
                MaterialListColorChange();
            }
        }
        /// <summary>
        /// 原料列表的数量链式赋值
        /// </summary>
        [Command("#material_num_to_all")]
        private void MaterialNumToAll()
        {
            // Copies the checked row's num into every material row, soft-deleted rows included,
            // then recomputes totals.
            object value = Q("#material_list > tr:checked edit[field='num']").GetValue();
            S("#material_list tr edit[field='num']").SetValue(value);
            TotalNumChange();
        }
        /// <summary>
        /// 成品列表的数量链式赋值
        /// </summary>
        [Command("#product_num_to_all")]
        private void ProductNumToAll()
        {
            // Works as MaterialNumToAll but for the product rows.
            object value = Q("#product_list > tr:checked edit[field='num']").GetValue();
            S("#product_list > tr edit[field='num']").SetValue(value);
            TotalNumChange();
        }
        /// <summary>
        /// BOM的费用发生改变
        /// </summary>
        [EditValueChanged("#process_count,#bom_fee")]
        private void OnSelectFeeTotalChange(Element e)
        {
            // The fee total depends on both the count and the fee. Row totals and coloring depend
            // only on the count.
            FeeTotalChange();
            //针对于生产次数的改变
            string eid = e.Attr("id");
            if (eid == "process_count")
            {
                TotalNumChange();
                MaterialListColorChange();
            }
        }
        /// <summary>
        /// 费用发生改变
        /// </summary>
        private void FeeTotalChange()
        {
            // A count of 0 or less is treated as 0, so the fee total becomes 0.
            decimal processCnt = Q("#process_count").DecimalValue;
            decimal count = 0;
            if (processCnt > 0)
            {
                count = processCnt;
            }
            // While the fee widget is marked invalid, the total keeps its old value.
            if (Q("widget[field='bom_fee'][invalid]") != null)
            {
                return;
            }
            decimal fee = Q("#bom_fee").DecimalValue;
            if (count >= 0
                && fee >= 0)
            {
                // For example, 3 runs at a fee of 2.5 give 7.5, written with four decimal places.
                Q("#edt_total").SetValue((count * fee).ToString(4, false), true);
            }
        }
        /// <summary>
        /// 总数发生变化
        /// </summary>
        private void TotalNumChange()
        {
            //获取生产数量
            object subCount = Q("#process_count").GetValue();
            // When the count does not convert to true, for example when it is empty, row totals
            // and list totals are left as they are.
            if (!subCount.ToBool())
            {
                return;
            }
            decimal count = subCount.ToDecimal(0);
            decimal TotalMatreialCount = 0;

            decimal TotalProductCount = 0;

            // Each live material row gets total_num = count times num, formatted through
            // goods_count. The formatted values are summed, so the list total matches the figures
            // shown. For example, 3 runs of 1.5 give 4.5.
            this.ForEach((element) =>
            {
                if (element.Q("[field='num']").GetValue() == null)
                {
                    return;
                }
                decimal num = element.Q("[field='num']").DecimalValue;
                string mt = Session.Transform("goods_count", (count * num).ToString());
                element.Q("[field='total_num']").SetValue(mt, true);
                TotalMatreialCount += mt.ToDecimal(0);
            }, "#material_list>tr:not([deleted]):not(.header)");
            // Product rows are totalled in the same way into TotalProductCount.
            this.ForEach((element) =>
            {
                if (element.Q("[field='num']").GetValue() == null)
                {
                    return;
                }
                decimal num = element.Q("[field='num']").DecimalValue;
                String pt = Session.Transform("goods_count", (count * num).ToString());
                element.Q("[field='total_num']").SetValue(pt, true);
                TotalProductCount += pt.ToDecimal(0);
            }, "#product_list>tr:not([deleted]):not(.header)");
            Q("#material_count").SetValue(Session.Transform("goods_count", TotalMatreialCount.ToString()), true);
            Q("#product_count").SetValue(Session.Transform("goods_count", TotalProductCount.ToString()), true);
        }
        /// <summary>
        /// 原料库存不足时标红
        /// </summary>
        private void MaterialListColorChange()
        {
            // Reads the type from #process_type on the page, not from the type field. Rows are
            // colored only for type 0.
            if (Q("#process_type").GetValue().ToInteger() == 0)
            {
                Q("#material_list").ForEach((element) =>
                {
                    decimal totalNum = element.Q("[field='total_num']").DecimalValue;
                    decimal stockNum = element.Q("[field='stock_num']").DecimalValue;
                    decimal defectNum = element.Q("[field='defect_num']").DecimalValue;
                    int defect = element.GetData("defect", 0);
                    // Good rows compare against stock_num and defect rows against defect_num. For
                    // example, defect 0 with stock 4 and total 6 turns the row red.
                    if ((defect == 0 && stockNum < totalNum)
                        || (defect == 1 && defectNum < totalNum))
                    {
                        element.SetStyleAttr("color", "red", true);
                    }
                    else
                    {
                        element.SetStyleAttr("color", "black", true);
                    }
                }, "tr:not([deleted]):not(.header)");
            }
        }
        /// <summary>
        /// 数量输入完成后动作
        /// </summary>
        [EditValueChanged("[field='num']")]
        private void OnSelectNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // An entry marked invalid resets num to 0 and stops, unless it is already "0".
            if (tr.Q("td > edit[field='num'][invalid]") != null && !tr.Field("num").StringValue.Equals("0"))
            {
                tr.Field("num").SetValue(0, true);
                Alert("数量不合法，请重新输入！");
                return;
            }
            object num = e.GetValue();
            if (num == null)
            {
                return;
            }
            //生产次数
            object subProductCout = Q("#process_count").GetValue();
            // Without a process count, no total can be worked out.
            if (subProductCout == null)
            {
                return;
            }
            decimal productCount = subProductCout.ToDecimal(0);

            num = e.DecimalValue;

            //小数配置开关
            if (RaldeRix.Model.DB.Cfg.Get("gbl_goods_int_count", 0).ToBool())
            {
                //输入小数点后不是0
                if (!(num.ToDecimal(0) - num.ToInteger()).Equals(0))
                {
                    Alert("整数配置下，不允许输入小数");
                    e.SetValue(0, true);
                    return;
                }
            }


            Element tableTemp = e.SelectParent("table");
            // This local type is the table's target attribute and hides the class field, so the
            // stock check below uses this.type.
            string type = tableTemp.Attr("target");
            // Only the edited row's total_num is updated here. The list totals follow in
            // TotalNumChange.
            tr.Q("[field='total_num']").SetValue(Session.Transform("goods_count", (productCount * num.ToDecimal(0)).ToString()), true);

            // Only a material row in a type 0 order is recolored against its stock.
            if (type.Equals("material_list_temp")
                && !this.type.ToBool())
            {
                decimal total_num = tr.Q("[field='total_num']").DecimalValue;
                decimal stock_num = tr.Q("[field='stock_num']").DecimalValue;
                decimal defect_num = tr.Q("[field='defect_num']").DecimalValue;
                int defect = tr.GetData("defect", 0);
                if ((defect == 0 && stock_num < total_num)
                    || (defect == 1 && defect_num < total_num))
                {
                    tr.SetStyleAttr("color", "red", true);
                }
                else
                {
                    tr.SetStyleAttr("color", "black", true);
                }
            }
            TotalNumChange();
        }
        /// <summary>
        /// 保存和递交
        /// </summary>
        /// <param name="isSubmit">是否提交</param>
        /// <returns></returns>
        private bool ProcessSave(bool isSubmit)
        {
            Element infoTr = Q("#process_info");
            Element headerTr = Q("#header");
            // The header goes as two query strings joined by ";", the first from #process_info and
            // the second from #header.
            string detailHeaderParams = Window.ToQueryParam(infoTr.Inputs("[field]:not([not_update]):not([not_insert])")) + ";" +
                Window.ToQueryParam(headerTr.Inputs("[field]:not([not_update]):not([not_insert])"));

            Element materialTr = Q("#material_list");
            Element productTr = Q("#product_list");

            List<object> detailParams = new List<object>();
            //删除标志项，进行展现
            bool flag = false;

            // Rows are sent in this order: deleted materials with flag 1, live materials with flag
            // 0, deleted products with flag 1, then live products with flag 0. The third value of
            // each triple tells the procedure whether to delete the row.
            materialTr.ForEach((element) =>
            {
                Dictionary<string, object> detailParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParam["spec_id"] = element.GetData("spec_id", 0);
                detailParam["is_product"] = 0;
                detailParam["position_out_id"] = element.GetData("position_out_id", 0);
                detailParams.Add(new object[] 
            { 
                element.RecId(),
                Window.ToQueryParam(detailParam),
                1
            });
            }, "tr[deleted]");
            materialTr.ForEach((element) =>
            {
                Dictionary<string, object> detailParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParam["spec_id"] = element.GetData("spec_id", 0);
                detailParam["is_product"] = 0;
                detailParam["position_out_id"] = element.GetData("position_out_id", 0);
                detailParams.Add(new object[] 
            { 
                element.RecId(),
                Window.ToQueryParam(detailParam),
                0
            });
            }, "tr:not([deleted]):not(.header)");

            // Product rows add only is_product and position_in_id. Their spec_id comes from their
            // own input fields.
            productTr.ForEach((element) =>
            {
                Dictionary<string, object> detailParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParam["is_product"] = 1;
                detailParam["position_in_id"] = element.GetData("position_in_id", 0);
                detailParams.Add(new object[] 
            { 
                element.RecId(),
                Window.ToQueryParam(detailParam),
                1
            });
            }, "tr[deleted]");
            productTr.ForEach((element) =>
            {
                Dictionary<string, object> detailParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParam["is_product"] = 1;
                detailParam["position_in_id"] = element.GetData("position_in_id", 0);
                detailParams.Add(new object[] 
            { 
                element.RecId(),
                Window.ToQueryParam(detailParam),
                0
            });
            }, "tr:not([deleted]):not(.header)");
            try
            {
                // Staging sits inside the try, so a failure there is reported in the same way as a
                // failed save.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                //临时新添加订单是没有processID
                if (processID == 0)
                {
                    Row insertRow = DB.Row("goods_process_insert", detailHeaderParams, isSubmit);
                    object processId = insertRow["process_id"];

                    if (processId.ToInteger() == 0)
                    {
                        return false;
                    }
                    Q("#process_info").SetAttr("rec_id", processId);
                }
                //修改一个已经保存的订单
                else
                {
                    // An update returns a code and a message, and any non-zero code is shown and
                    // fails the save.
                    Row updateRow = DB.Row("goods_process_update", processID, detailHeaderParams, isSubmit);
                    if (updateRow["code"].ToInteger() != 0)
                    {

                        Alert("生产单修改失败:" + updateRow["message"]);
                        return false;
                    }
                }
                flag = true;
            }
            catch (Exception ex)
            {
                // A violation of the detail uniqueness key is shown as the message about duplicate
                // positions, validity or batch. Other errors are shown as they are.
                ShowException(ex, new Dictionary<string, string> { { "UK_goods_process_detail_process_id", "货品有重复的货位有效期批次！" } });
                return flag;
            }
            return flag;
        }
        /// <summary>
        /// 生产单保存并提交
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            // OnCheckInputs returns true when a check fails and has already shown its message.
            if (OnCheckInputs())
            {
                return;
            }
            if (ProcessSave(true))
            {
                Alert("递交成功！");
            }
            else
            {
                return;
            }
            // Opened as a dialog, the window closes with result 1. Otherwise the form is reset for
            // the next order.
            if (args != null)
            {
                EndDialog(1);
            }
            else
            {
                OnClickReset();
            }
        }

        /// <summary>
        /// 生产单保存
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (OnCheckInputs())
            {
                return;
            }
            if (ProcessSave(false))
            {
                Alert("保存成功！");
            }
            else
            {
                return;
            }
            // Opened as a dialog, the window closes with result 1. Otherwise the form is cleared
            // for another new order.
            if (args != null)
            {
                EndDialog(1);
            }
            else
            {
                // processID was not changed by the save and the new rec_id is removed below, so
                // the next save inserts a fresh order.
                Q("#process_count").SetValue("0", true);
                Q("[field='remark']").SetValue(string.Empty, true);
                Q("[field='bom_name']").SetValue(string.Empty, true);
                Q("[field='bom_fee']").SetValue("0", true);
                Q("[field='bom_remark']").SetValue(string.Empty, true);
                Q("#material_list ").ListViewClear();
                Q("#product_list").ListViewClear();
                Q("#process_info").RemoveAttr("rec_id");

                S("#edt_total,#material_count,#product_count,#prepare_finish_date").SetValue("0");
            }
        }
        /// <summary>
        /// 提交时检查输入合法性
        /// </summary>
        private bool OnCheckInputs()
        {
            //判断输入是否合法
            if (Q("widget[field='bom_fee'][invalid]") != null ||
                Q("widget[field='total_fee'][invalid]") != null)
            {
                Alert("生产单相关数据录入不是有效数据");
                return true;
            }
            // Validate runs the page's own field checks. Any failure stops the checks here.
            if (!Validate())
            {
                return true;
            }
            // Warehouses are required here only for type 0. OnClickProducing requires them for
            // every type.
            if (type == 0 && Q("#sel_outware").IntegerValue <= 0)
            {
                Alert("请选择出库仓库");
                return true;
            }
            if (type == 0 && Q("#sel_inware").IntegerValue <= 0)
            {
                Alert("请选择入库仓库");
                return true;
            }

            if (Q("#owner_id").IntegerValue <= 0)
            {
                Alert("请选择货主");
                return true;
            }
            // Each list needs at least one live row.
            if (Q("#material_list > tr:not(.header):not([deleted])") == null)
            {
                Alert("请添加原料");
                return true;
            }
            if (Q("#product_list> tr:not(.header):not([deleted])") == null)
            {
                Alert("请添加成品");
                return true;
            }
            decimal num = Q("#process_count").DecimalValue;
            if (num <= 0)
            {
                Alert("生产次数不能为0");
                return true;
            }
            // A set completion date must not be earlier than today. Both values are parsed with
            // Convert.ToDateTime.
            if (!Q("#prepare_finish_date").StringValue.Equals("0000-00-00"))
            {
                String today = Session.Now.ToString("yyyy-MM-dd");
                if (System.DateTime.Compare(Convert.ToDateTime(today), Convert.ToDateTime(Q("#prepare_finish_date").StringValue)) > 0)
                {
                    Alert("预计完成时间不能小于今天");
                    return true;
                }
            }
            Element matetialTr = Q("#material_list");
            Element productTr = Q("#product_list");
            bool materialFlag = false;    //原料数量为0
            bool productFlag = false;     //成品数量为0
            bool dateFlag = false;        //生产日期不能大于有效期
            // Every live material row must have a positive num.
            matetialTr.ForEach((element) =>
             {
                 if (element.Q("[field='num']").DecimalValue <= 0)
                 {
                     materialFlag = true;
                 }
             }, "tr:not([deleted]):not(.header)");
            if (materialFlag)
            {
                Alert("原料数量不能为空或0");
                return true;
            }
            // Product rows must have a positive num. A production date later than the expire date
            // is recorded when both are set and only fails the check below for type 0.
            productTr.ForEach((element) =>
            {
                if (element.Q("[field='num']").DecimalValue <= 0)
                {
                    productFlag = true;
                }
                //检查日期
                if (!element.Q("[field='production_date']").StringValue.Equals("0000-00-00")
                    && !element.Q("[field='expire_date']").StringValue.Equals("0000-00-00")
                    && System.DateTime.Compare(Convert.ToDateTime(element.Q("[field='production_date']").StringValue),
                    Convert.ToDateTime(element.Q("[field='expire_date']").StringValue)) > 0)
                {
                    dateFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");
            if (productFlag)
            {
                Alert("成品数量不能为空或0");
                return true;
            }

            bool isProcessFlag = false;  //判断原料处理标志位

            matetialTr.ForEach((element) =>
            {
                // Rows whose color style reads as #ff0000 block the save with a shortage message.
                if (element.StyleAttr("color") == "#ff0000")
                {
                    isProcessFlag = true;
                }

            }, "tr:not([deleted]):not(.header)");
            if (isProcessFlag)
            {
                Alert("原料数量不足");
                return true;
            }
            //日期生产判断
            if (type == 0 && dateFlag)
            {

                Alert("生产日期不能大于有效期");
                return true;
            }
            return false;
        }

        /// <summary>
        /// 生产日期改变
        /// 判断有效期在有效数据校验后发生
        /// </summary>
        [SelectChanged("[field='production_date']")]
        private void productDateChanged(Element e)
        {
            // A change to the production date either moves the expire date by the validity days or
            // recomputes the days from both dates.
            Element selectTr = e.SelectParent("tr");

            string productDate = selectTr.Q("[field='production_date']").StringValue;
            string expireDate = selectTr.Q("[field='expire_date']").StringValue;
            int validate = selectTr.Q("[field=validity_days]").GetValue().ToInteger();
            // The validity days are applied only when they are non-zero and the row's
            // validate_flag is 1.
            if (validate != 0
                && selectTr.GetData("validate_flag", 0) == 1)
            {
                caculateExpireDate(selectTr, productDate, validate);
            }
            else
            {
                // With no expire date set, there is nothing to compute.
                if (expireDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(selectTr, productDate, expireDate);
            }
        }
        /// <summary>
        /// 有效期改变
        /// 判断生产日期在有效数据校验后发生
        /// </summary>
        [SelectChanged("[field='expire_date']")]
        private void expireDateChanged(Element e)
        {
            // A change to the expire date either moves the production date back by the validity
            // days or recomputes the days from both dates.
            Element selectTr = e.SelectParent("tr");

            string productDate = selectTr.Q("[field='production_date']").StringValue;
            string expireDate = selectTr.Q("[field='expire_date']").StringValue;
            int validate = selectTr.Q("[field=validity_days]").GetValue().ToInteger();
            if (validate != 0
                && selectTr.GetData("validate_flag", 0) == 1)
            {
                caculateProducDate(selectTr, expireDate, validate);
            }
            else
            {
                // With no production date set, there is nothing to compute.
                if (productDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(selectTr, productDate, expireDate);
            }
        }
        /// <summary>
        /// 计算有效期
        /// </summary>
        /// <param name="selectTr">当前DomElement</param>
        /// <param name="productDate">生产日期</param>
        /// <param name="expireDate">有效期</param>
        private void caculateValidityDays(Element selectTr, string productDate, string expireDate)
        {
            DateTime from = Convert.ToDateTime(productDate);
            DateTime to = Convert.ToDateTime(expireDate);
            // The value is the whole number of days between the two dates. For example, a
            // production date 30 days before the expire date gives 30.
            TimeSpan sp = to.Subtract(from);

            int diff = sp.Days;
            // An expire date before the production date gives 0 validity days instead of a
            // negative number.
            if (diff < 0)
            {
                selectTr.Q("[field='validity_days']").SetValue(0, true);
                return;
            }
            selectTr.Q("[field='validity_days']").SetValue(diff, true);
        }
        /// <summary>
        /// 根据生产日期和有效天数计算有效期
        /// </summary>
        /// <param name="selectTr">当前DomElement</param>
        /// <param name="productDate">生产日期</param>
        /// <param name="validate">有效天数</param>
        private void caculateExpireDate(Element selectTr, string productDate, int validate)
        {
            // Without a production date, no expire date can be worked out.
            if (productDate == "0000-00-00") return;
            DateTime from = Convert.ToDateTime(productDate);
            string expireDate = "9999-12-31";
            try
            {
                // If AddDays goes outside the DateTime range it throws, and the preset string is
                // written instead.
                expireDate = from.AddDays(validate).ToString("yyyy-MM-dd");
            }
            catch
            {
            }
            selectTr.Q("[field=expire_date]").SetValue(expireDate, true);
        }
        /// <summary>
        /// 根据有效期和有效天数计算生产日期
        /// </summary>
        /// <param name="selectTr">当前DomElement</param>
        /// <param name="expireDate">有效期</param>
        /// <param name="validate">有效天数</param>
        private void caculateProducDate(Element selectTr, string expireDate, int validate)
        {
            // Without an expire date, no production date can be worked out.
            if (expireDate == "0000-00-00") return;
            DateTime to = Convert.ToDateTime(expireDate);
            string productDate = "0001-01-01";
            try
            {
                // Subtracting the days can also leave the DateTime range, and the preset string is
                // used then.
                productDate = to.AddDays(-validate).ToString("yyyy-MM-dd");
            }
            catch
            {
            }
            selectTr.Q("[field=production_date]").SetValue(productDate, true);
        }
        /// <summary>
        /// 生产单生产并提交
        /// </summary>
        [Click("#btn_producing")]
        private void OnClickProducing()
        {
            // Production runs the same checks as save, and then requires both warehouses whatever
            // the type.
            if (OnCheckInputs())
            {
                return;
            }
            //添加入库仓库和出库仓库的判断
            object inWarehouseId = Q("#sel_inware").GetValue();
            object outWarehouseId = Q("#sel_outware").GetValue();
            if (inWarehouseId.ToInteger() <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            if (outWarehouseId.ToInteger() <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            bool isProcessFlag = false;  //判断原料处理标志位

            Element materialTr = Q("#material_list");

            // The shortage check is repeated here before saving.
            materialTr.ForEach((element) =>
             {
                 if (element.StyleAttr("color") == "#ff0000")
                 {
                     isProcessFlag = true;
                 }
             }, "tr:not([deleted]):not(.header)");
            if (isProcessFlag)
            {
                Alert("原料数量不足");
                return;
            }


            //生产并递交按钮
            if (!ProcessSave(true))
            {
                return;
            }
            else
            {
                //重置当前的processID
                if (Q("#process_info").AttrInt("rec_id", 0) != 0)
                {
                    processID = Q("#process_info").AttrInt("rec_id", 0);
                }
            }
            //审核订单

            string processImport = DB.ImportArray(new List<long> { processID });
            // goods_process_check returns one row for each problem. Any row stops production and
            // leaves the order saved, pending the check.
            RowSet checkRows = DB.Rows("goods_process_check", processImport);      //获取审核信息
            if (checkRows.Count > 0)
            {
                // The list is kept in errorWin so that OnUnload can close it.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "错误列表",
                        Key = "rec_id",
                        Head = new TupleList
                        {
                            {"process_no","生产单编号"},
                            {"title","摘要"},
                            {"error","错误原因"}
                        },
                        Rows = checkRows
                    });
                Q("#txt_error").SetValue("审核时失败，已生成待审核的单据，请去管理页面进行操作", true);
                return;
            }
            try
            {

                // The order id is staged for goods_bom_process, which returns a row for each
                // failure. A failure leaves the order checked but not produced.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(new int[] { processID }));
                RowSet rows = DB.Rows("goods_bom_process");
                //判断生产是否失败
                if (rows.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "错误列表",
                        Key = "rec_id",
                        Head = new TupleList
                        {
                            {"title","摘要"},
                            {"error","错误原因"}
                        },
                        Rows = rows
                    });
                    Q("#txt_error").SetValue("生产时失败，已生成已审核的单据，请去管理页面进行操作", true);
                    return;
                }
                Alert("生产完毕！");
                // After a successful run, a dialog closes with result 1. Otherwise the form is
                // cleared, including processID, so the next order starts new.
                if (args != null)
                {
                    EndDialog(1);
                }
                else
                {
                    processID = 0;
                    Q("#process_count").SetValue("0", true);
                    Q("#material_list ").ListViewClear();
                    Q("#product_list").ListViewClear();
                    Q("#process_info").RemoveAttr("rec_id");
                    Q("#edt_total").SetValue("0", true);
                    Q("[field='remark']").SetValue(string.Empty, true);
                    Q("[field='bom_name']").SetValue(string.Empty, true);
                    Q("[field='bom_fee']").SetValue("0", true);
                    Q("[field='bom_remark']").SetValue(string.Empty, true);
                    S("[field='out_warehouse_id'],[field='in_warehouse_id'],#material_count,#product_count,#prepare_finish_date").SetValue(0);
                }
            }
            catch (Exception e)
            {
                ShowException(e);

            }
        }
        /// <summary>
        /// 重置
        /// </summary>
        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Both lists are emptied and the stored rec_id is removed, so the next save inserts a
            // new order.
            Q("#material_list ").ListViewClear();
            Q("#product_list").ListViewClear();
            Q("#process_info").RemoveAttr("rec_id");
            //屏蔽改变商品成品比例的配置开关
            if (LockGoodsProportion == 0)
            {
                Q("#edt_barcode_material").SetState(0, ElementState.STATE_DISABLED);
                Q("#edt_barcode_product").SetState(0, ElementState.STATE_DISABLED);
            }
            // A window opened from a BOM reloads the BOM rows and puts back its owner, name and
            // fee from args.
            if (bomID > 0)
            {
                //选择货主
                Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", args["ownerId"].ToInteger());
                Q("#origin_owner_id").Xcall("refresh");
                int originOwnerId = 0;
                if (Q("#origin_owner_id").GetValue() != null)
                {
                    originOwnerId = Q("#origin_owner_id").IntegerValue;
                }
                // The origin owner is looked up again first, because the material detail depends
                // on it.
                Q("#material_list").DbBind("goods_process_get_detail", type, 0, bomID, 0, originOwnerId);
                Q("#product_list").DbBind("goods_process_get_detail", type, 0, bomID, 1, 0);
                S("[field='process_count'],#sel_outware,#sel_inware,#material_count,#product_count,#prepare_finish_date").SetValue(0);
                S("#process_count,#edt_total").SetValue("0");
                Q("#remark").SetValue(string.Empty, true);
                Q("#owner_id").SetValue(args["ownerId"].ToInteger(), true);
                Q("[field='bom_name']").SetValue(args["bomName"].ToString(), true);
                Q("#bom_fee").SetValue(args["bomFee"].ToDecimal(0), true);
            }
            else
            {
                // Without a BOM, the header and totals are simply cleared.
                Q("#remark").SetValue(string.Empty, true);
                Q("[field='bom_name']").SetValue(string.Empty, true);
                Q("[field='bom_fee']").SetValue("0", true);
                Q("[field='bom_remark']").SetValue(string.Empty, true);
                S("[field='process_count'],[field='operator_id'],#sel_creator,#sel_outware,#sel_inware").SetValue(0);
                S("#process_count,#edt_total,#material_count,#product_count,#prepare_finish_date").SetValue("0");
            }
            Q("#txt_error").SetValue(string.Empty, true);
            // Resetting makes the next save an insert.
            processID = 0;
        }
        /// <summary>
        /// 生产最大化
        /// </summary>
        [Click("#btn_process_maximum")]
        private void OnProcessMaximum()
        {
            Element materialTr = Q("#material_list");
            // Needs at least one live material row.
            if (Q("#material_list> tr:not(.header):not([deleted])") == null)
            {
                Alert("请添加原料");
                return;
            }
            bool materiallistFlag = false;

            // Every live material row must have a positive num, because it is used as a divisor
            // below.
            materialTr.ForEach((element) =>
            {
                object num = element.Q("[field='num']").GetValue();
                //判断该条记录的num字段是否为空
                if (!num.ToBool() || num.ToDecimal(0) <= 0)
                {
                    materiallistFlag = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header)");

            if (materiallistFlag)
            {
                Alert("原料数量不能为空或0");
                return;
            }
            // The result is the smallest run count that any row's stock allows. The quotient is
            // converted to an int through its string form. For example, stock 12 with num 4 gives
            // 3, and a second row with stock 9 and num 3 keeps 3.
            int maxtime = int.MaxValue;

            materialTr.ForEach((element) =>
            {
                //用来确定列表值是不合法作用
                decimal stockNum = 0;
                int defect = element.GetData("defect", 0);
                // Good rows divide stock_num and defect rows divide defect_num.
                if (defect == 0)
                {
                    stockNum = element.Q("[field='stock_num']").DecimalValue;
                }
                else
                {
                    stockNum = element.Q("[field='defect_num']").DecimalValue;
                }

                decimal num = element.Q("[field='num']").DecimalValue;
                if (stockNum > 0 && num > 0)
                {
                    decimal count = stockNum / num;
                    int cnt = count.ToString().ToInteger();
                    if (cnt < maxtime)
                    {
                        maxtime = cnt;
                    }
                }
                else
                {
                    // A row with no stock sets the result to 0. No later row can raise it again,
                    // because every count is compared with the smallest so far.
                    maxtime = 0;
                }
            }, "tr:not([deleted]):not(.header)");

            // The count is applied and the totals, fee and coloring follow from it.
            Q("#process_count").SetValue(maxtime, true);

            TotalNumChange();
            FeeTotalChange();
            MaterialListColorChange();
        }
        /// <summary>
        /// 出入库仓库切换，清空货位并刷新库存
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#sel_outware,#sel_inware")]
        private void OnChangeWarehouse(Element e)
        {
            string eid = e.Attr("id");
            // Changing the outbound warehouse rebinds its temporary-position menu and, when there
            // are material rows, clears their positions and refreshes both stock figures.
            if (eid.Equals("sel_outware"))
            {
                Q("#mnu_stockout_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", new object[] { Q("#sel_outware").IntegerValue, 1 });
                Element materialTr = Q("#material_list");
                if (materialTr.ChildrenCount > 1)
                {
                    List<object> detailParams = new List<object>();
                    List<object> originParams = new List<object>();
                    materialTr.ForEach((element) =>
                    {
                        // Positions belong to the old warehouse, so they are cleared before the
                        // stock is read for position 0.
                        element.Q("[field='position_no']").SetValue(string.Empty, true);
                        element.SetAttr("changed", "1", true);
                        element.SetData("position_out_id", 0);
                        Dictionary<string, object> specPars = new Dictionary<string, object>();
                        specPars["spec_id"] = element.GetData("spec_id", 0);
                        specPars["position_id"] = element.GetData("position_out_id", 0);
                        specPars["expire_date"] = "0000-00-00 00:00:00";
                        detailParams.Add(new object[]
                        {
                            0,
                            Window.ToQueryParam(specPars),
                            0
                        });
                        // Origin stock is requested for each spec and defect pair in the new
                        // warehouse.
                        originParams.Add(new object[]
                        {
                            element.GetData("spec_id", 0),
                            element.GetData("defect", 0),
                            0
                        });
                    }, "tr:not([deleted]):not(.header)");
                    OnRefreshGoodsStock(detailParams);
                    OnRefreshOriginStock(originParams);
                    MaterialListColorChange();
                }
            }
            else
            {
                // Changing the inbound warehouse rebinds its menu and clears the product rows'
                // positions, without reading stock.
                Q("#mnu_stockin_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", new object[] { Q("#sel_inware").IntegerValue, 1 });
                Element productTr = Q("#product_list");
                if (productTr.ChildrenCount > 1)
                {
                    productTr.ForEach((element) =>
                    {
                        element.Q("[field='position_in_no']").SetValue(string.Empty, true);
                        element.SetAttr("changed", "1", true);
                        element.SetData("position_in_id", 0);
                    }, "tr:not([deleted]):not(.header)");
                }
            }
            // Coloring again applies only when type is 0.
            if (!type.ToBool())
            {
                MaterialListColorChange();
            }
        }
        /// <summary>
        /// 刷新原始货主的可用库存
        /// </summary>
        /// <param name="detailParams"></param>
        private void OnRefreshOriginStock(List<object> detailParams)
        {
            // Same lookup as OnOriginOwnerChange, but without changing the selection. detailParams
            // must hold [spec_id, defect, 0] triples.
            int originOwnerId = Q("#origin_owner_id").IntegerValue;
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
            RowSet originSpecRows = DB.Rows("origin_stock_spec_get", new object[]
            {
                originOwnerId,
                Q("#sel_outware").IntegerValue
            });
            int specId = 0;
            int defect = 0;
            // Each result row writes its origin quantity into every material row with the same
            // spec and defect.
            foreach (Row row in originSpecRows)
            {
                specId = row["spec_id"].ToInteger();
                defect = row["defect"].ToInteger();
                this.ForEach((element) =>
                {
                    element.Q("[field='origin_available_num']").SetValue(Session.Transform("goods_count", row["origin_available_num"].ToString()), true);
                }, string.Format("#material_list>tr[data-spec_id={0}][data-defect={1}]", specId, defect));
            }
        }
        /// <summary>
        /// 原料货品条码搜索
        /// </summary>
        [Click("#btn_barcode_material")]
        private void OnClickBarcodeMaterial()
        {
            // The warehouse is passed only when type is 0, and stays 0 otherwise.
            int warehouse_id = 0;
            if (Q("#owner_id").IntegerValue <= 0)
            {
                Alert("请选择货主");
                return;
            }
            if (type == 0)
            {
                warehouse_id = Q("#sel_outware").GetValue().ToInteger();
            }

            string str = Q("#edt_barcode_material").StringValue.Trim();
            // The input is cleared before the lookup, so the next scan starts empty whether or not
            // this one succeeds.
            Q("#edt_barcode_material").SetValue(string.Empty, true);
            // An empty scan plays the failure sound and does nothing else.
            if (str.ToString().Length == 0)
            {
                PlayAudio("f");
                return;
            }
            List<object> specids = new List<object>();
            List<object> nums = new List<object>();
            RowSet rows = null;

            try
            {
                //根据条码查询货品ID
                rows = UtilsFunction.GetGoodsByBarcode(this, str, ownerId, 47);

                if (rows == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#material_list").Xcall("unselect_all");
                    Q("#edt_barcode_material").SetState(ElementState.STATE_FOCUS);
                    PlayAudio("f");
                    return;
                }
                //有可能根据条码查询到多个商品
                foreach (Row row in rows)
                {
                    specids.Add(row["spec_id"].ToInteger());
                    nums.Add(row["num"].ToDecimal(0));
                }
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }

            int originOwnerId = 0;
            if (Q("#origin_owner_id").GetValue() != null)
            {
                originOwnerId = Q("#origin_owner_id").IntegerValue;
            }
            Element materialTable = Q("#material_list");
            Element tableTemplate = Q("#material_template >tr");  //数据列模板

            Element lastTr = null;   //最后生成的TR对象，或者是发生变化的TR对象
            for (int i = 0; i < specids.Count; i++)
            {
                //输入条码对应的货品id
                int specId = (int)specids[i];
                //defect字段固定为0
                int defect = 0;
                // Scanned materials are always good stock, so the match uses defect 0.
                Element selectTr = Q(string.Format("#material_list > tr[data-spec_id={0}][data-defect={1}]", specId, defect));

                if (selectTr == null)
                {
                    //查询货品信息
                    //根据货品ID/仓库ID(客户UPS_KEY,仓库管理,意味着只能读取有权限的仓库)
                    //同时查询当前可用量-向商品中作补充
                    Row row = DB.Row("goods_process_goods_select", new Dictionary<string, object>() { 
                    {"type",type},{"owner_id",ownerId},{"warehouse_id",warehouse_id},{"spec_id",specId},{"origin_owner_id",originOwnerId}
                });
                    //该条码在该仓库不存在或是不属于这一批货主的货品
                    if (row == null || row["spec_id"] == null)
                    {
                        Alert("货品在该仓库不存在！");
                        materialTable.Xcall("unselect_all");
                        Q("#edt_barcode_material").SetState(ElementState.STATE_FOCUS);

                        return;
                    }

                    //新数据列模板

                    Element newTr = tableTemplate.Clone();
                    // A new row gets rec_id 0 so save inserts it, and it starts with the scanned
                    // quantity.
                    newTr.AppendTo(materialTable, true).Bind(row, string.Empty, "goods_process_goods_select")
                        .SetAttr("rec_id", 0, true)
                        .SetAttr("changed", "1", true)
                        .SetAttr("new", "1", true).Field("num").SetValue(nums[i], true);
                    lastTr = newTr;
                }
                else
                {
                    // A matching row, live or soft-deleted, is revived and its num increased. For
                    // example, 2 plus a scanned 1 gives 3.
                    selectTr.RemoveAttr("deleted");
                    decimal num = selectTr.Field("num").GetValue().ToDecimal(0);
                    selectTr.Field("num").SetValue((num + nums[i].ToDecimal(0)).ToString(4, false), true);
                    selectTr.SetAttr("changed", 1, true);
                    lastTr = selectTr;
                }
            }
            if (lastTr != null)
            {
                materialTable.Xcall("unselect_all");
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
            // Success plays the 's' sound, recomputes the totals and puts focus back on the input
            // for the next scan.
            PlayAudio("s");
            TotalNumChange();
            MaterialListColorChange();
            Q("#edt_barcode_material").SetState(ElementState.STATE_FOCUS);

        }
        private void PlayAudio(string name)
        {
            // Sounds play only when the setting is on and the files loaded in OnLoad.
            if (stockinoutScanBarcodeVoice > 0 && audio != null)
            {

                try
                {
                    audio.Play(name, true);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }
        /// <summary>
        /// 生产单类型变化
        /// </summary>
        [SelectChanged("#process_type")]
        private void ProcessTypeChanged(Element e)
        {
            // type 1 sets the no_use marker on body, and any other type removes it.
            type = e.Field("process_type").GetValue().ToInteger();
            if (type == 1)
            {
                Q("body").SetAttr("no_use", string.Empty, true);
            }
            else
            {
                Q("body").RemoveAttr("no_use");
            }
            // Changing the type clears both lists and the header, because rows were fetched for
            // the old type.
            OnClickReset();
        }
        /// <summary>
        /// 成品货品条码搜索
        /// </summary>
        [Click("#btn_barcode_product")]
        private void OnClickBarcodeProduct()
        {
            int warehouse_id = 0;
            if (Q("#owner_id").IntegerValue <= 0)
            {
                Alert("请选择货主");
                return;
            }
            // As with materials, the warehouse is passed only for type 0, and here it is the
            // outbound one.
            if (type == 0)
            {
                warehouse_id = Q("#sel_outware").IntegerValue;
            }
            string str = Q("#edt_barcode_product").StringValue.Trim();
            Q("#edt_barcode_product").SetValue(string.Empty, true);
            if (str.ToString().Length == 0)
            {
                PlayAudio("f");
                return;
            }
            List<object> specids = new List<object>();
            List<object> nums = new List<object>();
            RowSet rows = null;

            try
            {
                //根据条码查询货品ID
                rows = UtilsFunction.GetGoodsByBarcode(this, str, ownerId, 47);

                if (rows == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#product_list").Xcall("unselect_all");
                    Q("#edt_barcode_product").SetState(ElementState.STATE_FOCUS);
                    PlayAudio("f");
                    return;
                }
                //有可能根据条码查询到多个商品
                foreach (Row row in rows)
                {
                    specids.Add(row["spec_id"].ToInteger());
                    nums.Add(row["num"].ToDecimal(0));
                }
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }

            Element productTable = Q("#product_list");
            Element tableTemplate = Q("#product_template >tr");  //数据列模板

            Element lastTr = null;   //最后生成的TR对象，或者是发生变化的TR对象
            for (int i = 0; i < specids.Count; i++)
            {
                //输入条码对应的货品id
                int specId = (int)specids[i];
                // Product rows are matched by spec alone, so a scan adds to the first row for that
                // spec.
                Element selectTr = Q(string.Format("#product_list > tr[data-spec_id={0}]", specId));

                if (selectTr == null)
                {
                    //查询货品信息
                    //根据货品ID/仓库ID(客户UPS_KEY,仓库管理,意味着只能读取有权限的仓库)
                    //同时查询当前可用量-向商品中作补充
                    Row row = DB.Row("goods_process_goods_select", new Dictionary<string, object>() { 
                    {"type",type},{"owner_id",ownerId},{"warehouse_id",warehouse_id},{"spec_id",specId},{"origin_owner_id",0}
                });
                    //该条码在该仓库不存在或是不属于这一批货主的货品
                    if (row == null || row["spec_id"] == null)
                    {
                        Alert("货品在该仓库不存在！");
                        productTable.Xcall("unselect_all");
                        Q("#edt_barcode_product").SetState(ElementState.STATE_FOCUS);

                        return;
                    }

                    //新数据列模板

                    Element newTr = tableTemplate.Clone();
                    newTr.AppendTo(productTable, true).Bind(row, string.Empty, "goods_process_goods_select")
                        .SetAttr("rec_id", 0, true)
                        .SetAttr("changed", "1", true)
                        .SetAttr("new", "1", true).Field("num").SetValue(nums[i], true);
                    // validate_flag records whether the product carries validity days, for the
                    // date handlers.
                    int acc = row["validity_days"].ToInteger();
                    if (acc != 0)
                    {
                        newTr.SetData("validate_flag", 1);
                        newTr.Field("validity_days").SetValue(acc.ToString(), true);
                    }
                    else
                    {
                        newTr.SetData("validate_flag", 0);
                        newTr.Field("validity_days").SetValue(acc.ToString(), true);
                    }
                    lastTr = newTr;
                }
                else
                {
                    // A matching row, live or soft-deleted, is revived and its num increased by
                    // the scanned quantity.
                    selectTr.RemoveAttr("deleted");
                    decimal num = selectTr.Field("num").GetValue().ToDecimal(0);
                    selectTr.Field("num").SetValue((num + nums[i].ToDecimal(0)).ToString(4, false), true);
                    selectTr.SetAttr("changed", 1, true);

                    lastTr = selectTr;
                }
            }
            if (lastTr != null)
            {
                productTable.Xcall("unselect_all");
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
            PlayAudio("s");
            TotalNumChange();
            Q("#edt_barcode_product").SetState(ElementState.STATE_FOCUS);
        }
        /// <summary>
        /// 成品复制
        /// </summary>
        [Click("#btn_copy")]
        [Command("#mnu_copy")]
        private void OnProductCopy()
        {
            // At least one checked product row is needed.
            Element currentTr = Q("#product_list > tr:checked");
            if (currentTr == null)
            {
                Alert("请选择成品");
                return;
            }
            // Each checked row is cloned just below itself with rec_id 0, so save inserts it.
            // Position, batch and dates are copied into the clone explicitly.
            ForEach((element) =>
            {
                Element newTr = element.Clone();
                Q("#product_list").Insert(newTr, element.Index + 1, true);
                newTr.SetAttr("rec_id", 0, true).SetAttr("changed", 1, true);
                newTr.SetData("position_in_id", element.GetData("position_in_id", 0));
                newTr.Field("position_in_no").SetValue(element.Field("position_in_no").GetValue(), true);
                newTr.Field("batch_no").SetValue(element.Field("batch_no").GetValue(), true);
                newTr.Field("production_date").SetValue(element.Field("production_date").GetValue(), true);
                newTr.Field("expire_date").SetValue(element.Field("expire_date").GetValue(), true);
            }, "#product_list > tr:checked");

            TotalNumChange();
        }
        /// <summary>
        /// 修改批次弹出
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_sel_batch")]
        private void OnBatchChange(Element e)
        {
            Element batchTr = e.SelectParent("tr");
            if (batchTr == null)
            {
                return;
            }
            // The batch selector lists batches for the current owner. On a result of 1 it has
            // written batch_no back into batchPars.
            Dictionary<string, object> batchPars = new Dictionary<string, object>() { { "ownerId", ownerId }, { "show_all", 1 } };
            if (this.DoModal<BatchSelectWindow, Dictionary<string, object>>(null, batchPars, null) == 1)
            {
                batchTr.Q("[field=batch_no]").SetValue(batchPars["batch_no"], true);
                batchTr.SetAttr("changed", "1", true);
            }
        }
    }
}
