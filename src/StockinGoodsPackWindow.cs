/*
 * Packs the goods of a chosen stock-in order into boxes. Picking an order fills #stock_goods_info
 * with its detail rows. Packing, either by hand from each row's num or in one step by unit ratio,
 * appends box rows to #stock_pack_list and moves quantity from no_pack_num to have_pack_num on the
 * source row. Deleting boxes moves their quantity back by matching spec_id and position_id.
 * Creating box codes writes owner, warehouse and one entry per box row into args and closes the
 * dialog with result 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    //入库单货品装箱
    [Htmlayout.Window(View = "stock/stock_barcode_print/stockin_goods_pack.html", Title = "入库单货品装箱", Width = 1100, Height = 720)]
    internal class StockinGoodsPackWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Order context is copied from the selection dialog in BindStockInInfo; ownerId and
        /// warehouseId go back to the caller when box codes are created.
        /// </summary>
        int warehouseId;
        int ownerId;
        long orderId;

        protected override void OnLoad()
        {
        }

        /// <summary>
        /// 选择入库单点击事件
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // Flag 10 is passed to the order selection dialog. On result 1, the same dictionary
            // brings back orderId, ownerId, warehouseId and orderNo.
            Dictionary<string, object> Params = new Dictionary<string, object>() 
            { 
                { "stockin_pack_flag", 10 } //货品的状态为品检完成或者检测
            };
            if (DoModal<StockintSelectWindow, Dictionary<string, object>>(null, Params) != 1)
            {
                return;
            }

            BindStockInInfo(Params);

        }

        /// <summary>
        /// 绑定选择入库单后返回的入库单信息
        /// </summary>
        /// <param name="Params"></param>
        private void BindStockInInfo(Dictionary<string, object> Params)
        {
            //更换选择入库单时，会清空之前加载的数据
            if (Q("#stock_goods_info > tr:not([deleted]):not(.header)") != null)
            {
                // Confirmation is asked only when goods rows are already loaded; declining keeps
                // the current order and its boxes.
                if (!Confirm("切换入库单会清空页面数据, 是否清空?", "旺店通WMS"))
                {
                    return;
                }
            }

            orderId = Params["orderId"].ToLong();
            ownerId = Params["ownerId"].ToInteger();
            warehouseId = Params["warehouseId"].ToInteger();

            Q("#edt_order_no").SetValue(Params["orderNo"]);
            // Existing boxes are dropped because their quantities belong to the previous order's
            // rows.
            Q("#stock_pack_list").ListViewClear();

            Q("#stock_goods_info").DbBind("stockin_order_detail_get_by_id", orderId);
           

            Q("#stock_goods_info").ForEach(element =>
            {
                // Rows with is_sn_enable 1 get their num editor disabled and grayed out; one-step
                // packing also skips these rows.
                int isSnEnabled = element.GetData("is_sn_enable",0);
                if (isSnEnabled == 1)
                {
                    element.Q("[field='num']")
                        .SetState(ElementState.STATE_DISABLED, 0)
                        .SetStyleAttr("background", "gray");
                }
                
            }, "tr:not(.header):not([deleted])");
        }

        /// <summary>
        /// 消息框
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="status"></param>
        private void ShowErrorMsg(string msg, bool status)
        {
            // The message is shown only when status is false; a true status shows nothing.
            if (!status)
            {
                Alert(msg, false, "旺店通WMS");

            }
        }

        /// <summary>
        /// 单击生成箱码
        /// </summary>
        [Htmlayout.Click("#btn_create_boxcode")]
        private void OnClickCreateBoxcode()
        {
            List<long> rowIds = Q("#stock_pack_list").AllRowsId();
            if (rowIds.Count <= 0)
            {
                Alert("装箱信息为空，无法创建箱码。", false, "旺店通WMS");
                return;
            }

            Dictionary<string, object> boxcodeDic = null;
            List<Dictionary<string, object>> boxcodeList = new List<Dictionary<string, object>>();
            // One entry is added per box row, so a spec packed into several boxes appears several
            // times.
            Q("#stock_pack_list").ForEach(element =>
            {
                boxcodeDic = new Dictionary<string, object>();

                string specNo = element.Q("[field='spec_no']").StringValue;
                int num = element.Q("[field='num']").IntegerValue;
                int specId = element.GetData("spec_id", 0);

                boxcodeDic["spec_no"] = specNo;
                boxcodeDic["num"] = num;
                boxcodeDic["spec_id"] = specId;

                boxcodeList.Add(boxcodeDic);
            }," tr:not(.header)");
            

            // dict is the args dictionary itself, so the caller reads these keys after result 1.
            Dictionary<string, object> dict = args;
            dict["owner_id"] = ownerId;
            dict["warehouse_id"] = warehouseId;
            
            dict["boxcode_list"] = boxcodeList;
            EndDialog(1);
        }

        /// <summary>
        /// 切换装箱数量
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.EditValueChanged("[field='num']")]
        private void OnNumChange(Htmlayout.Element e)
        {
            Element parent = e.SelectParent("tr");
            if (parent.Field("num").StringValue.Equals("0"))
            {
                parent.Field("num").SetValue(string.Empty);
                Alert("装箱数量不能为0，请重新输入！", false, "旺店通WMS");
                Q("[field='num']").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // Example: with no_pack_num 5, entering 6 clears num, while 5 is accepted.
            if (parent.Field("num").IntegerValue > parent.Field("no_pack_num").IntegerValue)
            {
                parent.Field("num").SetValue(string.Empty);
                Alert("装箱数量不能大于未装箱数量，请重新输入！", false, "旺店通WMS");
                Q("[field='num']").SetState(ElementState.STATE_FOCUS, 0);
                return ;
            }
        }

        /// <summary>
        /// 单击装箱按钮
        /// </summary>
        [Htmlayout.Click("#btn_pack")]
        private void OnClickPack()
        {
            List<long> rowIds = Q("#stock_goods_info").AllRowsId();
            if (rowIds.Count <= 0)
            {
                Alert("入库货品信息为空，无法装箱。", false, "旺店通WMS");
                return;
            }

            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();

            // Rows with num 0 are skipped. Every other row becomes one box holding num units.
            Q("#stock_goods_info").ForEach(element =>
            {
                int num = element.Q("[field='num']").IntegerValue;
                if (num == 0)
                {
                    return;
                }

                Dictionary<string, object> specDic = new Dictionary<string, object>();

                specDic["spec_id"] = element.GetData("spec_id", string.Empty);
                specDic["spec_no"] = element.Q("[field='spec_no']").StringValue;
                specDic["goods_name"] = element.Q("[field='goods_name']").StringValue;
                specDic["num"] = num;
                specDic["goods_no"] = element.Q("[field='goods_no']").StringValue;
                specDic["spec_name"] = element.Q("[field='spec_name']").StringValue;
                specDic["spec_code"] = element.Q("[field='spec_code']").StringValue;
                specDic["position_no"] = element.Q("[field='position_no']").StringValue;
                specDic["position_id"] = element.GetData("position_id", 0);

                specList.Add(specDic);
                // This must run after num is read, because it moves num into have_pack_num and
                // resets num to 0.
                this.caculateNotHavePackNum(element);//计算未装箱 
            },"tr:not(.header):not([deleted])");

            this.addPackSpec(specList);

        }

        /// <summary>
        /// Each dictionary becomes one box row cloned from the template and bound to its fields.
        /// spec_id and position_id are stored as data so that deletion can find the source row.
        /// </summary>
        private void addPackSpec(List<Dictionary<string, object>> specList)
        {
            Element listDom = Q("#stock_pack_list");
            var tempDom = Q("#stock_pack_list_template > tr");
            Element selectItemDom = null;

            int specId = 0;
            int positionId = 0;
            foreach (var dics in specList)
            {
                specId = dics["spec_id"].ToInteger();
                positionId = dics["position_id"].ToInteger();

                Element newItemDom = tempDom.Clone();
                newItemDom.AppendTo(listDom).Bind(dics)
                    .SetData("position_id", positionId)
                    .SetData("spec_id", specId);

                if (selectItemDom != null)
                {
                    //需要将原有选中的选中状态取消
                    listDom.Xcall("unselect_all");
                }
            }
        }

        //一键装箱
        [Htmlayout.Click("#btn_pack_by_unit_ratio")]
        void OnPackByUnitRatio()
        {

            List<long> rowIds = Q("#stock_goods_info").AllRowsId();
            if (rowIds.Count <= 0)
            {
                Alert("入库货品信息为空，无法装箱。", false, "旺店通WMS");
                return;
            }

            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();

            int tmpRowCount = 0;
            Q("#stock_goods_info").ForEach(element =>
            {
                // Rows with serial numbers or nothing left to pack are counted in tmpRowCount and
                // skipped.
                int unitRatio = element.Q("[field='unit_ratio']").IntegerValue;
                var isSnEnabled = element.GetData("is_sn_enable", 0);
                var notPackNum = element.Q("[field='no_pack_num']").IntegerValue;

                if (isSnEnabled == 1 || notPackNum == 0)
                {
                    tmpRowCount++;
                    return;
                }

                var tmpNum = notPackNum;
                // Example: no_pack_num 25 with unit_ratio 10 gives unitCount 2, so two boxes of 10
                // are added plus one box of 5 from surplusCount. With ratio 0, all 25 go into one
                // box.
                var unitCount = unitRatio == 0 ? 0 : (tmpNum / unitRatio);
                // num is set to the whole remainder so that caculateNotHavePackNum moves all of it
                // to have_pack_num.
                element.Q("[field='num']").SetValue(tmpNum);

                if (unitRatio == 0)
                {
                    //未设置装箱比例，则全部装入一箱
                    var specDic = this.addPackDetail(element, tmpNum);
                    specList.Add(specDic);
                }
                else
                {
                    var specDic = this.addPackDetail(element, unitRatio);
                    for (int i = 0; i < unitCount; i++)
                    {
                        // The same dictionary is added once per full box; addPackSpec binds each
                        // entry into its own row.
                        specList.Add(specDic);
                    }

                    var surplusCount = tmpNum - unitCount * unitRatio;
                    if (surplusCount > 0)
                    {
                        specDic = this.addPackDetail(element, surplusCount);
                        specList.Add(specDic);
                    }
                }
                this.caculateNotHavePackNum(element);
            }, "tr:not(.header):not([deleted])");

            this.addPackSpec(specList);


            // If every row was skipped, nothing was packed; a skipped count between zero and the
            // total means only some rows were packed.
            if (tmpRowCount == rowIds.Count)
            {
                Alert("没有符合条件的货品", false, "旺店通WMS");
            }
            else if (tmpRowCount > 0 && tmpRowCount < rowIds.Count)
            {
                Alert("部分货品一键装箱成功", false, "旺店通WMS");
            }
            else
            {
                Alert("一键装箱成功", false, "旺店通WMS");
            }

        }

        /// <summary>
        /// Builds the box-row fields from a goods row, using tmpNum as the box quantity, with the
        /// same keys OnClickPack builds inline.
        /// </summary>
        private Dictionary<string, object> addPackDetail(Element element,int tmpNum)
        {
            Dictionary<string, object>  specDic = new Dictionary<string, object>();

            specDic["spec_id"] = element.GetData("spec_id", string.Empty);
            specDic["spec_no"] = element.Q("[field='spec_no']").StringValue;
            specDic["goods_name"] = element.Q("[field='goods_name']").StringValue;
            specDic["num"] = tmpNum;
            specDic["goods_no"] = element.Q("[field='goods_no']").StringValue;
            specDic["spec_name"] = element.Q("[field='spec_name']").StringValue;
            specDic["spec_code"] = element.Q("[field='spec_code']").StringValue;
            specDic["position_no"] = element.Q("[field='position_no']").StringValue;
            specDic["position_id"] = element.GetData("position_id", 0);

            return specDic;
        }

        /// <summary>
        /// 计算未装箱 
        /// </summary>
        /// <param name="element"></param>
        private void caculateNotHavePackNum(Element element)
        {
            // Example: stockin_num 20, have_pack_num 5 and num 10 give have_pack_num 15 and
            // no_pack_num 5, after which num is reset to 0.
            bool isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", false);
            int _num = element.Q("[field='num']").IntegerValue;
            int stockinNum = element.Q("[field='stockin_num']").IntegerValue;
            int havePackNum = element.Q("[field='have_pack_num']").IntegerValue + _num;

            // Without integer mode, the remainder is written with the N4 format, which gives four
            // decimals and culture group separators.
            var notPackNum = string.Format("{0:N4}", stockinNum - havePackNum);//格式化数量
            if (!isGoodsIntCount)
            {
                element.Q("[field='no_pack_num']").SetValue(notPackNum);
            }
            else
            {
                element.Q("[field='no_pack_num']").SetValue(stockinNum - havePackNum);
            }

            element.Q("[field='have_pack_num']").SetValue(havePackNum);
            element.Q("[field='num']").SetValue(0);
        }

        /// <summary>
        /// 单击删除包装
        /// </summary>
        [Htmlayout.Click("#btn_delete")]
        private void OnClickDetele()
        {

            if (S("#stock_pack_list > tr:checked") == null)
            { 
                ShowErrorMsg("请选择需要删除的箱码！", false); 
                return;
            }

            if (!Confirm(" 是否删除选中已装箱子？", "旺店通WMS"))
            {
                return;
            }

            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            // spec_id, num and position_id are collected from the checked box rows before any row
            // is destroyed.
            ForEach(element => {

                Dictionary<string, object> specDic = new Dictionary<string, object>();

                specDic["spec_id"] = element.GetData("spec_id",string.Empty);
                specDic["num"] = element.Q("[field='num']").StringValue;
                specDic["position_id"] = element.GetData("position_id", 0);

                specList.Add(specDic);
            }, "#stock_pack_list > tr:checked");

            foreach (var dics in specList)
            {
                int specId = dics["spec_id"].ToInteger();
                int num = dics["num"].ToInteger();
                int positionId = dics["position_id"].ToInteger();

                // The source row must match both spec_id and position_id; if none matches, that
                // quantity is not returned.
                Element element = Q(string.Format("#stock_goods_info>tr[data-spec_id={0}][data-position_id={1}]",specId,positionId));

                if (element != null)
                {
                    // Example: a box of 10 returned to a row with no_pack_num 5 and have_pack_num
                    // 15 gives 15 and 5.
                    var notPackNum = element.Q("[field='no_pack_num']").GetValue().ToDecimal() + num;
                    element.Q("[field='no_pack_num']").SetValue(notPackNum.ToInteger());
                    var havePackNum = element.Q("[field='have_pack_num']").GetValue().ToDecimal() - num;
                    element.Q("[field='have_pack_num']").SetValue(havePackNum.ToInteger());
                }
                
            }
            
            S("#stock_pack_list > tr:checked").Destroy();
        }

        /// <summary>
        /// 单击取消装箱
        /// </summary>
        [Htmlayout.Click("#btn_clear")]
        private void OnClickClear()
        {
            if (!Confirm("确定要清空所有装箱吗？", "旺店通WMS"))
            {
                return;
            }

            // The box list is emptied and refresh is called on the goods list; the num disabling
            // for serial-numbered rows is then applied again.
            Q("#stock_pack_list").ListViewClear();
            Q("#stock_goods_info").Xcall("refresh");
            Q("#stock_goods_info").ForEach(element =>
            {
                int isSnEnabled = element.GetData("is_sn_enable", 0);
                if (isSnEnabled == 1)
                {
                    element.Q("[field='num']")
                        .SetState(ElementState.STATE_DISABLED, 0);
                }
                
            }, "tr:not(.header):not([deleted])");


        }
    }

}
