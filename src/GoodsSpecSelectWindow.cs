/*
 * A dialog for searching goods specs and handing the choice back to the caller through args.
 * Search results fill #goods_list page by page. In single mode, the select command or a double
 * click copies the checked row's spec fields into args and ends the dialog with 1. Otherwise
 * checked rows gather in #spec_select_list, and save returns them as specids and nums.
 */
using System;

using System.Collections.Generic;


using System.Security.Principal;

using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
	[Window(Title = "选择单品", View = "goods/goods_select/owner_spec_select.html", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME, Width = 900, Height = 600)]
	public class GoodsSpecSelectWindow : BaseWindow<Dictionary<string, object>>
	{
		protected override void OnLoad()
		{
			// A passed owner_id fixes the owner. It is set and the list disabled before the brand
			// list is bound, so brands come from that owner.
			if (args.Count > 0 && args.ContainsKey("owner_id") ) {
				Q("#owner_list").SetValue(args["owner_id"]);
				Q("#owner_list").SetAttr("disabled", "");
			}

			object owner_id = Q("#owner_list").GetValue();
			Q("#sel_goodsbrand").DbBindSelect("goods_brand_select_byowner", owner_id);

            if(args.ContainsKey("single"))
                Q("body").SetAttr("single", "");

			// The first search runs only after the owner and brand fields are set, so the list
			// opens already filtered by them.
			OnClickSearch();
		}

		[SelectChanged("#owner_list")]
		void OnChangeOwner()
		{
			object owner_id = Q("#owner_list").GetValue();
			Q("#sel_goodsbrand").DbBindSelect("goods_brand_select_byowner", owner_id);
		}
		[Click("#btn_search")]
		protected void OnClickSearch()
		{
			String queryOption = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#goods_list").DbPageBind("goods_spec_select", queryOption);
		}

		[Command("#mnu_select"), DblClickTR("#goods_list>tr:not(.header)")]
		protected void OnDblClickSearchRow(Element el)
		{
            // In single mode only the checked row in #goods_list counts; with none checked nothing
            // happens and the dialog stays open.
            if (args.ContainsKey("single"))
            {
                Element first = Q("#goods_list>tr:checked");
                if (first == null) return;
                args["spec_id"] = first.RecId();
                args["spec_no"] = first.Field("spec_no").GetValue();
                args["spec_name"] = first.Field("spec_name").GetValue();
                args["spec_code"] = first.Field("spec_code").GetValue();
                EndDialog(1);
            }
            else
                SelectRows();

        }
		protected void SelectRows()
		{
			// Each checked result row is merged by rec_id. A spec already listed has its number
			// raised by one, so picking the same spec twice gives 2. A new spec becomes a clone of
			// the #goods_spec_temp row with five fields copied and number 1.
			Q("#goods_list").ForEach(delegate(Element el)
			{
				int spec_id = (int)el.RecId();
				Element e = Q("#spec_select_list").FindFirst("tr[rec_id="+spec_id+"]");
				if (e != null) {
					Element num = e.FindFirst("[field='number']");
					decimal nums = num.GetValue().ToDecimal();
					num.SetValue(nums + 1);
                }
                else {
                    e = Q("#goods_spec_temp > tr").Clone();
                    Q("#spec_select_list").Append(e);
					e.SetAttr("rec_id", spec_id.ToInteger());
                    e.FindFirst("[field='spec_no']").SetValue(el.FindFirst("[field='spec_no']").GetValue());
                    e.FindFirst("[field='goods_no']").SetValue(el.FindFirst("[field='goods_no']").GetValue());
                    e.FindFirst("[field='goods_name']").SetValue(el.FindFirst("[field='goods_name']").GetValue());
					e.FindFirst("[field='spec_code']").SetValue(el.FindFirst("[field='spec_code']").GetValue());
					e.FindFirst("[field='spec_name']").SetValue(el.FindFirst("[field='spec_name']").GetValue());
					e.FindFirst("[field='number']").SetValue(1);
				}
			}, "tr:checked");
		}

		[Click("#btn_clear")]
		void OnClickClearSelect()
		{
			if (!Confirm("确认清空当前已选择单品列表?", "旺店通WMS"))
				return;
			Q("#spec_select_list").ListViewClear();
		}

		[Click("#btn_delete"), DblClickTR("#spec_select_list > tr:not(.header)") ]
		void OnClickDeleteSelect()
		{
			Element el = Q("#spec_select_list");
			// Nothing is removed unless some row is checked and the user confirms; then every
			// checked row is destroyed.
			if (el.FindFirst("tr:checked") == null || !Confirm("确认删除当前单品?", "旺店通WMS"))
				return;
			S("#spec_select_list > tr:checked").Destroy();
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
            List<object> lSpecIDs = new List<object>();
            List<object> lNums = new List<object>();
			// Ids and numbers are read row by row into two lists, so entry i of nums belongs to
			// entry i of specids.
			Q("#spec_select_list").ForEach(delegate(Element el)
			{
				int spec_id = (int)el.RecId();
				decimal number = el.FindFirst("[field='number']").GetValue().ToDecimal();
				lSpecIDs.Add(spec_id);
				lNums.Add(number);
				return false;
			}, "tr:not(.header)");

            // An empty list keeps the dialog open with an alert instead of returning nothing.
            if (lSpecIDs.Count <= 0) {
                Alert("当前选择单品列表为空!", false,"旺店通WMS");
                return;
            }

			args["specids"] = lSpecIDs;
			args["nums"] = lNums;
			EndDialog(1);
		}
    }
}
