/*
 * Modal editor for one box code, where the int argument picks the mode: a positive record id loads
 * that record for editing, and any other value marks the body with addbtn. The chosen spec id
 * lives as data spec_id on #goods_boxcode_detail_info. It is filled from the loaded record or from
 * GoodsSpecSelectWindow. Saving checks the spec and the quantity, then calls goods_boxcode_update
 * and ends with 1. In edit mode an unchanged quantity ends with 2 and does not write.
 */
namespace RaldeRix.Control {
    using CommonUtil;
    using fastJSON;
    using Htmlayout;
    using Microsoft.CSharp.RuntimeBinder;
    using Model;
    using Service;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Runtime.CompilerServices;

    [Window(View = "goods/goods_boxcode/goods_boxcode_modify.html", Title = "新建箱码", Width = 460, Height = 350)]
    class GoodsBoxCodeNewWindow: BaseWindow<int> {
        private string barcodeOld;
        /// <summary>
        /// This is the quantity as loaded in edit mode. It stays 0 otherwise, where the comparison
        /// in OnClickSave is skipped.
        /// </summary>
        private decimal numOld;

        public GoodsBoxCodeNewWindow() {}

        protected override void OnLoad() {
            if(this.args > 0) {
                this.SetTitle("编辑箱码");
                Row r = DB.Row("goods_boxcode_get_by_recid", this.args);
                this.Q("#goods_boxcode_detail_info").Bind(r).SetData("spec_id", r["spec_id"]);
                this.Field("num").SetValue(r["num"]);
                this.numOld = r["num"].ToDecimal();
                // The owner is locked while editing, because changing it would fire OnChangedOwner
                // and blank the loaded fields.
                this.Q("#owner").SetState(ElementState.STATE_DISABLED, 0, true);
            } else {
                this.Q("body").SetAttr("addbtn", true);
            }
        }

        protected override void OnUnload() {}

        [Click("#btn_add_spec")]
        void OnClickAddSpec() {
            var owner_id = this.Q("#owner").GetValue();
            var args = new Dictionary<string, object> {
                {"owner_id", owner_id},
                {"single", 1}
            };
            // The selection window writes spec_id back into the same args dictionary, and it is
            // read only when the result is 1.
            if(this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, args) == 1) {
                this.Q("#goods_boxcode_detail_info").SetData("spec_id", args["spec_id"]).DbBind("goods_spec_get", args["spec_id"]);
            }
        }

        [SelectChanged("#owner")]
        void OnChangedOwner() {
            this.S("[field='goods_name'],[field='goods_no'],[field='spec_no'],[field='spec_code'],[field='spec_name'],[field='barcode'],[field='num']").SetValue(String.Empty);
        }

        [Click("#btn_save")]
        void OnClickSave() {
            // If no spec was ever set, this yields the default 0 and the save stops.
            int id = this.Q("#goods_boxcode_detail_info").GetData("spec_id", 0);
            if(id == 0) {
                this.Alert("请选择货品", false, "旺店通WMS");
                return;
            }
            decimal num = this.Field("num").GetValue().ToDecimal();
            if(num <= 0) {
                this.Alert("每箱数量必须大于0", false, "旺店通WMS");
                return;
            }
            // Example: the record loaded with num 12 and saved with 12 ends with 2, so
            // GoodsBoxCodeWindow skips its row rebind.
            if(this.args > 0 && num == numOld) {
                this.EndDialog(2);
                return;
            }
            DB.Exec("goods_boxcode_update", this.args, num);
            this.Alert("修改成功", false, "旺店通WMS");
            this.EndDialog(1);
        }
    }
}
