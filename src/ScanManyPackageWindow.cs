/*
 * Registers package barcodes for one trade in a modal dialog. On load the trade's existing
 * packages are bound into the package list. Each scanned code is looked up for the owner, checked
 * against any recommended package, and added as a new row carrying its spec id. scanNum counts
 * only rows added here, and confirm returns their ids as a comma list in args["params_list"] and
 * ends the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(
   View = "stock_out/stockout_sales/check_in_many_package.html",
   Title = "登记多包装",
   Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZE,
   Width = 600,
   Height = 500
    )]
    partial class ScanManyPackageWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Remote picking switch and its confirm code, read once on load; when the switch is on,
        /// scanning that code acts like pressing confirm.
        /// </summary>
        private int openRemotePicking = 0;
        private string confirmPickingRemoteNo = string.Empty;
        //是否推荐了包装
        private int usedRecommend = 0;
        //已经扫描的包装数量
        Int32 scanNum = 0;

        public ScanManyPackageWindow()
        {
        }

        protected override void OnLoad()
        {
            openRemotePicking = DB.Cfg.Get("stockout_open_remote_picking", 0);
            confirmPickingRemoteNo = DB.Cfg.Get("stockout_confirm_picking", string.Empty);

            int tradeId = args["trade_id"].ToInteger();
            // These are the trade's earlier packages; the delete handler treats rows whose rec_id
            // data reads 0 as earlier ones and refuses to remove them.
            Q("#package_list").DbBind("get_package_by_trade_id", tradeId);
        }

        void UnLoad()
        {
        }

        void OnGetPackNo(string packNo)
        {
            int tradeId = args["trade_id"].ToInteger();
            int ownerId = args["owner_id"].ToInteger();
            int recomand_package_id = args["recomand_package_id"].ToInteger();
            int warehouseId = args["warehouse_id"].ToInteger();
            if (packNo == string.Empty)
            {
                Alert("包装条码不能为空");
                return;
            }

            // The code is looked up per owner; no row goes to the invalid-package branch, while a
            // row whose spec_id is 0 or less is ignored without a message.
            Row packageRow = DB.Row("goods_goods_package_get", packNo, ownerId);
            if (packageRow != null)           
            {
                int specId = packageRow["spec_id"].ToInteger();
                if (specId > 0)
                {
                    //1)第一个已经有包装的情况，可能通过交接扫描推荐包装，之后扫非推荐的包装
                    Row rTrade = DB.Row("sales_trade_ext_get", tradeId);
                    int recomm_package_source = rTrade["recomm_package_source"].ToInteger();//1.eprt，2.baycang_pak
                    int register_use_recommend_package = Cache.Config.Get("register_use_recommend_package", 0, warehouseId, ownerId);
                    // With a recommendation source on the trade or the warehouse/owner setting on,
                    // a list holding more than one child marks the recommendation as in use;
                    // usedRecommend is never reset in this dialog.
                    if (recomm_package_source > 0 || register_use_recommend_package > 0)
                    {
                        if (Q("#package_list").ChildrenCount > 1)
                        {
                            usedRecommend = 1;
                        }
                    }
                    //2)已经推荐也不是第一次包装，如果扫包装和推荐不一致，不允许登记
                    if (recomand_package_id != specId && (recomand_package_id > 0 || usedRecommend == 1))
                    {
                        // Example: recommended 5, scanned 7. Source 1 gives the ERP mismatch
                        // alert; otherwise the setting on gives the recommended-package alert;
                        // with neither, 7 is accepted.
                        if (recomm_package_source == 1)
                        {
                            Alert("登记包装和ERP指定包装不一致，请重新登记包装");
                            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                            return;
                        }
                        else if (register_use_recommend_package > 0)
                        {
                            Alert("登记包装和推荐包装不一致，请重新登记包装");
                            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                            return;
                        }
                    }
                    //3)对已经扫描的条码进行记录
                    Element doc = Q("#package_list");
                    // The new row from the row_template script call goes in at index 1, right
                    // after the list's first child, and keeps the spec id as rec_id data for
                    // confirm.
                    Element rTemplate = (Element)doc.Xcall("row_template");
                    doc.Insert(rTemplate, 1);

                    rTemplate.Field("package_name").SetValue(packageRow["NAME"]);
                    rTemplate.SetData("rec_id", specId);
                    Q("#edt_scan_no").SetValue(string.Empty);
                    scanNum++;
                    Q("#scan_num").SetValue(scanNum);
                }
            }
            else
            {
                Alert("无效包装");
                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                return;
            }
        }

        /// <summary>
        /// 扫描或输入条码
        /// </summary>
        [Click("#btn_input_scan_no")]
        void OnBtnInputScanNo()
        {
            string packNo = Q("#edt_scan_no").StringValue.Trim();
            if (string.IsNullOrEmpty(packNo))
            {
                return;
            }
            if (openRemotePicking > 0 && packNo == confirmPickingRemoteNo)
            {
                OnClickBtnConfirm();
                return;
            }
            OnGetPackNo(packNo);
        }

        /// <summary>
        /// 确定
        /// </summary>
        [Click("#btn_confirm")]
        void OnClickBtnConfirm()
        {
            //验证包装数量是否足够
            List<Int32> packageIds = new List<Int32>();
            // Only rows with nonzero rec_id data are collected; scanning specs 3 and 7 yields
            // "3,7".
            ForEach(element =>
            {
                int recid = element.GetData("rec_id", 0);
                if (recid != 0)
                {
                    packageIds.Add(recid);
                }
            }, "#package_list>tr:not(.header)");
            string paras = string.Join(",", packageIds);

            // This uses scanNum, not the collected ids, so earlier packages alone never let the
            // dialog confirm.
            if (scanNum == 0)
            {
                Alert("请扫描包装条码");
                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                return;
            }
            args["params_list"] = paras;
            EndDialog(1);
        }

        /// <summary>
        /// 右键删除
        /// </summary>
        [Command("#mnu_btn_delete")]
        void onCommandBtnDelete()
        {
            List<Element> elList = new List<Element>();
            ForEach(element =>
            {
                // A row with no rec_id data alerts and is kept; return only leaves this row's
                // callback, so other checked rows are still removed.
                int recid = element.GetData("rec_id", 0);
                if (recid == 0)
                {
                    Alert("之前已登记过的包装不可以删除");
                    return;
                }
                elList.Add(element);
                // Dropping the counter per queued row keeps it equal to the scanned rows left
                // after the Destroy loop below.
                scanNum--;
            }, "#package_list>tr:checked");

            //页面删除选择的记录
            foreach (Element element in elList)
            {
                element.Destroy();
            }
            Q("#scan_num").SetValue(scanNum);
        }
    }
}
