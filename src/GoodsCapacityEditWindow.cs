/*
 * Edits one goods capacity record: a positive window argument is the record id to load and update,
 * while zero or less starts a new insert. The user picks a goods spec through a single-select
 * modal, which fills the spec, owner and goods fields. Saving checks those fields, the warehouse
 * choice and the pallet capacity, and confirms the owner is bound to the warehouse before writing.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using Htmlayout;
namespace RaldeRix.Control
{
    [Window(View = "setting/basic/goods/goods_capacity_edit.html", Title = "货品容量编辑", Style = Style.WS_DLGFRAME, Width = 400, Height = 450)]
    class GoodsCapacityEditWindow : BaseWindow<long>
    {
        public GoodsCapacityEditWindow()
        {
        }

        protected override void OnLoad()
        {
            if (args > 0)
            {
                Q("#goods_capacity_detail").DbBind("goods_capacity_relationship_get", args);
            }
        }

        protected override void OnUnload()
        {
        }

        //按键点击事件 商品选择
        [Click("#btn_sel_spec")]
        void OnClickAddSpec()
        {
            //创建字典类型  key-value
            Dictionary<string, object> param = new Dictionary<string, object>();
            // Asks the selection window for one spec; after IDOK the chosen id is read back from
            // param["spec_id"].
            param["single"] = 1;//single 单选

            if (((Window)this).DoModal("GoodsSpecSelectWindow", param) != IDOK)
            {
                return;
            }
            // Reloads the full spec row so the owner and goods fields are filled from the
            // database.
            Model.Row r = Model.DB.Row("goods_spec_get_by_spec_id", param["spec_id"]);
            if (r == null)
            {
                Alert("查询货品出错");
                return;
            }
            //为货品商家编码赋值
            Q("[field=spec_id]").SetValue(r["spec_id"]);
            Q("[field=spec_no]").SetValue(r["spec_no"]);
            // owner_id is used later by the save check against the chosen warehouse.
            Q("[field=owner_id]").SetValue(r["owner_id"]);
            Q("[field=goods_no]").SetValue(r["goods_no"]);
            Q("[field=goods_name]").SetValue(r["goods_name"]);
        }


        //保存按钮
        [Click("#btn_save")]
        void OnClickSave()
        {
            //判断商家编码是否为空
            if (string.IsNullOrEmpty(Q("[field='spec_no']").StringValue))
            {
                Alert("商家编码不能为空");
                return;
            }

            //判断仓库类表是否为空
            if (Q("#warehouse_list").IntegerValue == 0)
            {
                Alert("请选择仓库");
                return;
            }

            //判断是否有托盘容量
            if (string.IsNullOrEmpty(Q("[field='salver_capacity']").StringValue))
            {
                Alert("托盘容量不能为空");
                return;
            }

            //托盘容量为整数
            if (Q("[field='salver_capacity'][invalid]") != null)
            {
                Alert("托盘容量数字不合法");
                return;
            }

            //判断 仓库与货主 是否绑定关系
            Row check = Model.DB.Row("cfg_owner_warehouse_get", Q("#warehouse_list").IntegerValue, Q("[field=owner_id]").IntegerValue);
            if (check == null)
            {
                Alert("仓库不属于该货主");
                return;
            }
            try
            {
                if (args > 0)
                {
                    Q("#goods_capacity_detail").DbUpdate("goods_capacity_relationship_update", args);
                }
                else
                {
                    Q("#goods_capacity_detail").DbInsert("goods_capacity_relationship_insert");
                }
            }
            catch(DbException e)
            {
                // Maps the unique index on spec and warehouse to a readable message, so a second
                // capacity record for the same pair shows that text instead of the raw error.
                ShowException(e, new Dictionary<string,string>(){{"UX_goods_capacity_relationshop_spec_warehouse", "该货品在该仓库已存在容量记录！"}});
                return ;
            }

            if (args > 0)
            {
                Alert("修改成功");
            }
            else
            {
                Alert("添加成功");
            }
            this.EndDialog(IDOK);

        }
    }
}
