/*
 * Dialog that copies logistics match settings from one target to another through the
 * cfg_logistics_match_copy procedure. The caller passes the match mode as args. Only mode 1 reads
 * source and target warehouses from the lists. In any other mode both ids stay 0.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
    // 物流复制
    [Window(View = "setting/strategy/logistics/logistics_copy.html", Title = "物流匹配复制", Width = 450, Height = 300,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    class LogisticsCopyWindow : BaseWindow<int> {
        private int curMatchMode;
        protected override void OnLoad() {
            curMatchMode = args;
            Q("#header").SetAttr("type", curMatchMode);
            // Mode 1 labels the fields as warehouses. Every other mode labels them as shops.
            string value = curMatchMode == 1 ? "仓库:" : "店铺:";
            Q("#original_title").SetText("从原始" + value);
            Q("#target_title").SetText("复制到" + value);
        }

        [Click("#btn_logistics_copy")]
        void OnClickLogisticsCopy(Element e) {
            int originalId = 0;
            int targetId = 0;
            if (curMatchMode == 1) { // 按仓库匹配
                // 原始仓库
                originalId = Q("#warehouse_list").GetValue().ToInteger();
                // 目标仓库
                targetId = Q("#warehouse_list_get").GetValue().ToInteger();
            }
            // Copying a warehouse to itself is refused only in mode 1. In other modes both ids are
            // 0 and the call goes ahead.
            if (originalId==targetId && curMatchMode==1) {
                Alert("不能同仓库复制");
                return;
            }

            var param = new Dictionary<string,object>{
				{ "curMatchMode", curMatchMode},
				{ "originalId", originalId},//original_target_id  原始的
				{ "targetId", targetId}//copy_target_id  复制到的
			};

            // The parameters are sent as a single query-parameter string rather than as a
            // dictionary.
            var json2 = Htmlayout.Window.ToQueryParam(param);
            // 复制
            Row row = DB.Row("cfg_logistics_match_copy", json2);
            // A non-zero code means the procedure refused the copy. Its message is shown and no
            // success alert appears.
            if (row["code"].ToInteger() != 0) {
                Alert(row["message"].ToString());
                return;
            }
            Alert("复制成功");
        }
    }
}
