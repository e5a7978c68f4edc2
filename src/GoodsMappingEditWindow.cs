/*
 * Edits the mapping from one origin spec to a virtual spec in a modal dialog. OnLoad reads
 * origin_spec_id from args and, when it is non-zero, loads the stored mapping and its virtual spec
 * id. OnClickAddSpec lets the user pick another virtual spec. OnClickSave writes the pair and
 * closes with result 1, but only when the write succeeds.
 */
using System;
using CommonUtil;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "goods/goods_mapping/goods_mapping_detail.html",
                    Style = Htmlayout.Style.WS_OVERLAPPEDWINDOW,
                    Title = "编辑映射货品", Width = 380, Height = 450)]
    internal class GoodsMappingEditWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Id of the mapping being edited; zero means no stored row was loaded.
        /// </summary>
        private int originSpecId;
        /// <summary>
        /// Chosen virtual spec; it stays zero until it is loaded or picked, and saving refuses
        /// zero.
        /// </summary>
        private int virtualSpecId;

        public GoodsMappingEditWindow()
        {
        }

        protected override void OnLoad()
        {
            originSpecId = args["origin_spec_id"].ToInteger();
            if (originSpecId != 0) //编辑
            {
                Row row = DB.Row("goods_mapping_get", originSpecId);
                virtualSpecId = row["virtual_spec_id"].ToInteger();

                Q("#goods_baseinfo").Bind(row);
                Q("#goods_baseinfo").SetAttr("rec_id", originSpecId);
                // The owner choices are loaded with the row's origin_owner_id, and the selected
                // value is later handed to the spec picker as owner_id.
                Q("#virtual_owner").DbBindSelect("sys_virtual_owner_by_owner_id", row["origin_owner_id"].ToInteger());
            }
        }

        [Htmlayout.Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            var value = Q("#virtual_owner").GetValue();
            // This local dictionary hides the window's own args. The picker writes spec_id and
            // spec_no back into it, and they are read only when it returns 1.
            Dictionary<String, Object> args = new Dictionary<String, Object>()
            {
                {"owner_id", value},
                {"single", 1}
            };

            if (DoModal<GoodsSpecSelectWindow, Dictionary<String, Object>>(null, args) == 1)
            {
                virtualSpecId = args["spec_id"].ToInteger();
                Q("#goods_baseinfo").Field("virtual_spec_no").SetValue(args["spec_no"], true);
            }
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            if (virtualSpecId == 0)
            {
                Alert("请选择虚拟货品", false, "旺店通WMS");
                return;
            }

            try
            {
                // The same insert call runs whether or not a mapping was loaded in OnLoad.
                DB.Exec("goods_mapping_insert", originSpecId, virtualSpecId);
                Alert("关联成功", false, "旺店通WMS");
            }
            catch (DbException ee)
            {
                // Constraint names found in the exception are mapped to readable messages, and the
                // dialog stays open so the user can choose again.
                ShowException(ee, new Dictionary<String, String>()
                {
                    { "UK_goods_mapping_spec_id", "原货主商家编码不能重复"},
                    { "UK_goods_mapping_virtual_spec_id", "同一原货主下的虚拟货主商家编码不能重复" }
                });
                return;
            }
            EndDialog(1);
        }
    }
}
