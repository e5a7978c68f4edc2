using System;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/order/forbidden_logistics_policy_new.html",
        Title = "添加物流禁发策略",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_VISIBLE,
        Width = 650, Height = 450)]
    internal class ForbiddenLogisticsPolicyDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            //绑定省市数据
            LoadPcd();
            //载入原因列表
            Q("#freeze_list").DbBindSelect("cfg_oper_reason_get_by_class", (int)OperReasonType.TRADE_FREEZE);

            // A positive id opens an existing policy for editing; 0 or less means a new one.
            if (args > 0)
            {
                SetTitle("修改物流禁发策略");
                LoadCurrentForbiddenPolicy(args);
            }
            else
            {
                SetTitle("添加物流禁发策略");
            }
        }

        //载入省市
        private void LoadPcd()
        {
            Element treeEl = Q("#region_tree");
            // Provinces must be added before cities, because each city is attached to its
            // province's node.
            RowSet provinceSet = LDB.Rows("select province_id,name from province");
            foreach (var p in provinceSet)
            {
                Element opel = new Element("option", p["name"]);
                opel.SetAttr("value", p["province_id"]);
                opel.SetAttr("level", 1.ToString());
                opel.SetState(ElementState.STATE_COLLAPSED);
                treeEl.Append(opel);
            }

            //加载城市列表到省份
            RowSet citySet = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            int provinceId = 0;
            Element provinceEl = null;
            foreach (var city in citySet)
            {
                int cproid = city["province_id"].ToInteger();
                int cityId = city["city_id"].ToInteger();
                String name = city["name"].ToString();
                if (provinceId != cproid)
                {
                    // Looks up the province node by id; a city whose province is missing leaves
                    // provinceEl null and fails on Append.
                    provinceEl = treeEl.Q(String.Format(":root > option[value={0}]", cproid));
                    provinceId = cproid;
                }
                Element opel = new Element("option", name);
                opel.SetAttr("value", cityId);
                opel.SetAttr("level", 2.ToString());
                opel.SetState(ElementState.STATE_COLLAPSED);
                provinceEl.Append(opel);
            }
            treeEl.SetState(ElementState.STATE_EXPANDED);
        }

        //选中状态改变的时候需要把区的数据载入出来
        [Event(Target = "#region_tree", Code = 0x1, Cmd = 0x00010004)]
        private void OnDisplayDistrict(Element e, MouseArguments evt)
        {
            Element liEl = Q("#region_tree option:current");
            if (liEl.AttrInt("level") != 2)
            {
                return;//不是城市就不作处理
            }
            int cityId = liEl.AttrInt("value");
            // The loaded flag keeps districts from being fetched more than once for each city.
            if (liEl.AttrInt("loaded") == 0)
            {
                liEl.SetAttr("loaded", 1.ToString()); //只展开一次
                RowSet districtSet = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                foreach (var d in districtSet)
                {
                    int did = d["district_id"].ToInteger();
                    Element disEl = liEl.Q(String.Format("option[value={0}]", did));
                    if (disEl != null)
                    {
                        continue;
                    }
                    Element opel = new Element("option", d["name"]);
                    opel.SetAttr("value", d["district_id"]);
                    opel.SetAttr("level", 3.ToString());
                    liEl.Append(opel);
                    // New districts take the checked state of their city so a checked city stays
                    // fully checked.
                    if (liEl.GetState(ElementState.STATE_CHECKED))
                    {
                        opel.SetState( ElementState.STATE_CHECKED);
                    }
                }
                //展开
                if (evt.Target == liEl)
                {
                    liEl.SetState( ElementState.STATE_EXPANDED);
                }
            }
        }

        //初始化当前禁发物流的信息
        private void LoadCurrentForbiddenPolicy(int policyId)
        {
            Row policy = DB.Row("cfg_forbidden_logistics_policy_get", policyId);
            //绑定禁发策略
            Q("#forbidden_policy").Bind("cfg_forbidden_logistics_policy_get", policyId);
            // These values are set one by one after Bind, and the saved pcd string decides which
            // regions are selected.
            Q("[field='is_disabled']").SetValue(policy["is_disabled"]);
            Q("[field='logistics_type']").SetValue(policy["logistics_type"].ToString());
            Q("[field='warehouse_ids']").SetValue(policy["warehouse_ids"].ToString());
            Q("[field='pcd']").SetValue(policy["pcd"].ToString());

            int type = 0;
            // A missing type falls back to radio value 0, which must exist in the view or rdEl is
            // null.
            if (policy.ContainsKey("type"))
            {
                type = policy["type"].ToInteger();
            }
            Element rdEl = Q(String.Format("widget[type='radio'][value={0}]", type));
            rdEl.SetValue(true);
            if (policy.ContainsKey("reason_id"))
            {
                rdEl.Parent.Field("target").SetValue(policy["reason_id"]);
            }
        }

        //界面卸载调用函数
        protected override void OnUnload()
        {
        }

        [Click("#btn_add_flag")]
        private void OnClickAddFlag()
        {
            DoModal<FlagWindow, int>(null, (int)GoodsFlag.TRADE);
            Q("#flag_list").Xcall("refresh");
        }
        [Click("#btn_add_reason")]
        private void OnClickAddReason()
        {
            Dictionary<String, object> args = new Dictionary<string, object>();
            args["reason_type"] = (int)OperReasonType.TRADE_FREEZE;
            if (DoModal<ReasonListWindow, Dictionary<string, object>>(null, args) != IDOK)
            {
                return;
            }
            Q("#freeze_list").DbBindSelect("cfg_oper_reason_get_by_class", (int)OperReasonType.TRADE_FREEZE);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (string.IsNullOrEmpty(Q("[field='logistics_type']").StringValue))
            {
                Alert("请选择禁发物流类型！");
                return;
            }

            // 0 means the logistics type is unknown.
            if (Q("[field='logistics_type']").IntegerValue == 0)
            {
                Alert("禁发物流类型不能是未知！");
                return;
            }

            if (string.IsNullOrEmpty(Q("[field='warehouse_ids']").StringValue))
            {
                Alert("请选择禁发仓库！");
                return;
            }

            if (string.IsNullOrEmpty(Q("[field='pcd']").StringValue))
            {
                Alert("请选择禁发省市区！");
                return;
            }

            Element typeEl = Q("widget[type='radio']:checked");
            if (typeEl == null)
            {
                Alert("请选择处理方式");
                return;
            }

            int type = typeEl.AttrInt("value");
            // The reason id comes from the target field beside the chosen radio button and is 0
            // when there is none.
            Element targetEl = typeEl.Parent.Field("target");
            int freezeId = 0;
            if (targetEl != null)
            {
                freezeId = targetEl.IntegerValue;
            }
            Element polEl = Q("#forbidden_policy");

            // These keys overwrite whatever the form inputs gave for the same fields.
            Dictionary<string, object> data = polEl.Inputs("[field]:not([not_update]):not([not_insert])");
            data["type"] = type;
            data["reason_id"] = freezeId;
            data["logistics_type"] = Q("[field='logistics_type']").StringValue;
            data["warehouse_ids"] = Q("[field='warehouse_ids']").StringValue;
            data["pcd"] = Q("[field='pcd']").StringValue;
            data["is_disabled"] = Q("[field='is_disabled']").IntegerValue;

            String queryParam = ToQueryParam(data);
            try
            {
                // args holds the policy id, and 0 on a new policy.
                DB.Exec("cfg_forbidden_logistics_policy_update", queryParam, args);
            }
            catch (Exception exp)
            {
                ShowException(exp);
                return;
            }
            EndDialog(IDOK);
        }
    }
}
