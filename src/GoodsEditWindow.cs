using System;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service; 
using CommonUtil; 

namespace RaldeRix.Control
{

	/// <summary>
	/// Dialog for viewing, creating or editing one goods record and its spec rows. args gives
	/// goods_id (0 starts a blank record) and type (1 locks the base info and hides #btn_click).
	/// Row edits stay in the page as edit, changed and deleted attributes until OnClickSave sends
	/// them all at once.
	/// </summary>
	[Window( View= "goods/goods_archive/goods_detail.html", Title= "货品详细", Style=Style.WS_VISIBLE|Style.WS_CAPTION|Style.WS_SYSMENU|Style.WS_THICKFRAME|Style.WS_MAXIMIZEBOX, Width=1024, Height=768 )]
	class GoodsEditWindow : BaseWindow<Dictionary<string,object>> {
		
		protected override void OnLoad()
		{  
			var goodsId = args["goods_id"].ToInteger();
			var type = args["type"].ToInteger();
			
			// Fills captions and selects for slots 1 to 6 before any record loads, so they are set
			// for new and existing goods alike; for example, i=3 reads goods_spec_prop3 and
			// goods_prop3 and binds custom prop type 23.
			for (var i=1; i<=6; i++)
			{
				Q("#specprop" + i).SetText( Cache.GetCfg("goods_spec_prop"+i, string.Empty), true);
				Q("#prop" + i).SetText( Cache.GetCfg("goods_prop"+i, string.Empty) + ":", true);
				Q("#sel_spec_prop"+i).DbBindSelect("cfg_custom_prop_abled_get_by_type", 20 + i );
			}

			// 有编辑传递进来,加载数据
			if (goodsId != 0)
			{
				Row g = DB.Row("goods_goods_get", goodsId );                
                Q("#goods_baseinfo").Bind(g);
                Q("#goods_baseinfo").SetAttr("rec_id", goodsId, true);
                Q("#goods_spec_list").DbBind("goods_spec_get_bygoodsid", goodsId );
				// owner_id is read only after Bind(g), so the brand list is filtered by the loaded
				// record's owner; brand_id is set after that list is bound.
				var owner = Q("#owner_id").GetValue().ToInteger();        
				Q("#brand_id").DbBindSelect("goods_brand_select_byowner", owner );
                Q("#brand_id").SetValue(g["brand_id"], true);
                // type 1 opens the record read-only.
                if (type == 1)
                {
                    Q("#goods_baseinfo").SetState(ElementState.STATE_DISABLED, 0, true);
                    S("#btn_click").SetStyleAttr("display", "none");
                }
            }
			ShowWindow(3);
		}
		
		[Htmlayout.GotFocus("#goods_baseinfo [delay_fill]")]
		void OnClickGetGoodsProp(Element e)
		{
		   // The fill argument is 10 plus the field's src attribute, so src=2 gives 12 and a
		   // missing src gives 10.
		   e.FillDelay(10 + e.AttrInt("src", 0));
		}

        [Htmlayout.GotFocus("#goods_spec_list [delay_fill]")]
        void OnLoadAuxUnit(Element e)
        {
            // Spec-row fields fill from the enclosing row's unit data, or 0 when the row has none.
            var val = e.SelectParent("tr").GetData("unit",0);
            e.FillDelay(val);
        }
        
		[Click("#btn_save")]
		void OnClickSave()
		{
            if (!Validate())
                return;

            var goodsEle = Q("#goods_baseinfo");
            var goodsSpecEle = Q("#goods_spec_list");
			// Any cell flagged invalid stops the save; the header row (Child(0)) cell at the same
			// index gives the column name for the message.
			var invalid = goodsSpecEle.Q("tr>td[invalid]");
            if (invalid != null)
            { 
                var fName = goodsSpecEle.Child(0).Child(invalid.Index).GetText();
                Alert(string.Format("{0}数据无效", fName), false);
                return;
            }
            var count = 0;
            // Counts live spec rows, skipping deleted rows and the header; zero live rows blocks
            // the save.
            goodsSpecEle.ForEach(element => { count++; }, "tr:not([deleted]):not(.header)");
            if (count == 0)
            {
                Alert("货品至少需要一个规格!");
                return;
            }

            var goodsId = goodsEle.RecId();
			string goodsJson = Window.ToQueryParam(
				goodsEle.Inputs("[field]:not([not_update]):not([not_insert])")
			);
            // Each entry is [rec_id, query string, flag]. Changed rows that are not deleted get
            // flag 0 and carry their img_url data.
            var specParams = new List<object>();
            goodsSpecEle.ForEach(element => {
                    var json = element.Inputs("[field]:not([not_update]):not([not_insert])");
					json["img_url"] = element.GetData("img_url", string.Empty);
                    specParams.Add( new object[] {
                        element.RecId(),
                        Window.ToQueryParam( json ),
                        0
                    });
                }, "tr:not([deleted])[changed]");

            goodsSpecEle.ForEach(element =>
                {
                    var json = new Dictionary<string, object>();
                    // Deleted rows get flag 1 and empty fields, and are inserted at the front so
                    // they come before every changed row.
                    specParams.Insert(0,  new object[] {
                        element.RecId(),
                        Window.ToQueryParam( json ),
                        1
                    });
                }, "tr[deleted]");

			
			try
			{
				// Spec changes go to sys_import_tmp before the goods insert or update, inside the
				// same try block, so a DbException from either call is reported below.
				DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(specParams));
				// The first call passes 1. If the returned row names a dup_no matching a deleted
				// goods, the user must confirm before the call repeats with 0. Cancelling returns
				// and leaves the dialog open.
				if (goodsId == 0) {
					var row = DB.Row("goods_goods_insert", goodsJson, 1);
					if (row["dup_no"].ToString() != string.Empty ) {
						if (!Confirm("商家编码:  " + row["dup_no"] + "\r\n与已删除的货品重复，继续使用该商家编码请确认！！")) {
							return;
						}
						row = DB.Row("goods_goods_insert", goodsJson, 0);
					}
					goodsId = row["goods_id"].ToInteger();
					// Storing the new id on #goods_baseinfo means a later RecId() on it returns
					// this id.
					goodsEle.SetAttr("rec_id", goodsId, true);
				} else {
					var row = DB.Row("goods_goods_update", goodsId, goodsJson, 1);
					if (row["dup_no"].ToString() != string.Empty ) {
						if (!Confirm("商家编码:  " + row["dup_no"] + "\r\n与已删除的货品重复，继续使用该商家编码请确认！！")) {
							return;
						}
						row = DB.Row("goods_goods_update", goodsId, goodsJson, 0);
					}                                          
				}
				
				//成功消息放到底部:						
				Alert("保存成功！");  
				EndDialog(1);                                           
			} catch (DbException error) {
				// Maps database unique-constraint names to the messages shown for them.
				ShowException(error, new Dictionary<string, string>() {
					{"UK_goods_goods_no","货品编号不能重复"},
					{"UK_goods_merchant_no","商家编码不能重复"},
					{"UK_goods_barcode","条码不能重复"},
					{"UX_goods_spec_no","商家编码不能重复"}
				});
				return;          			
			}
		}

		[Click("#btn_spec_new")]
		void OnClickAddSpec()
        { 			
			// Clones the template row, marks it for editing and clears the disabled state of its
			// widgets.
			Q("#goods_spec_template > tr").Clone()
				.SetAttr("edit", string.Empty, true)
				.AppendTo(Q("#goods_spec_list"), true)
				.S("td > widget").SetState(0, ElementState.STATE_DISABLED);
		}

        [Htmlayout.DblClickTR("#goods_spec_list")]
        [Click("#btn_spec_chg")]
		void OnCickUpdateSpec()
		{ 
			Element svlSpecEl = Q("#goods_spec_list > tr:checked");
			if ( svlSpecEl == null)
			{
				Alert("请选择要修改的单品!");
				return;
			}
            // Rows become editable only when type is 0.
            if (args["type"].ToInteger() == 0)
            {
                svlSpecEl.SetAttr("edit", string.Empty, true)
                    .S("td > widget").SetState(0, ElementState.STATE_DISABLED); 
            } 
		}


		[Htmlayout.Click("#goods_spec_list picture")]
        void OnChgPicture(Element e) {
            var dict = new Dictionary<string, object>() { { "title",  "请输入图片URL：" }  };
            // Result 1 means the user confirmed, and the entered text is read from dict["body"].
            if (DoModal<TextInputWindow, Dictionary<string, object>>( null, dict ) == 1) {
                ImageService.SetElement(e, dict["body"].ToString());
                e.SelectParent("tr").SetAttr("changed", string.Empty, true).SetData("img_url", dict["body"]);
            }
        }
        
        [Htmlayout.LostFocus("#goods_spec_list > tr[edit] [field]")]
        void OnLostFocus(Element el) {
            // Records which edited field last lost focus, for OnApplyAll.
            lastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        void OnApplyAll()
        {
            // Does nothing until a field has been recorded or if that element no longer exists.
            var ele = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (ele == null)
                return;

            var field = ele.Attr("field");
            // Copies the remembered field's value into the same field of every spec row. It then
            // marks every non-header row changed so all of them are saved.
            S(string.Format("#goods_spec_list [field={0}]", field)).SetValue( ele.GetValue() );
            S("#goods_spec_list>tr:not(.header)").SetAttr("changed");
        }

        [Click("#btn_spec_cpnew")]
        void OnClickCopyAddSpec()
        {
         
            var svlSpecEl = Q("#goods_spec_list > tr:checked");
			if (svlSpecEl == null)
			{
				Alert("请先选择单品!");
				return;
			}
			// The source row's prop data is read before cloning; a value of "0" is written as
			// empty in the copy.
			var prop1 = svlSpecEl.GetData("prop1", string.Empty);
			var prop2 = svlSpecEl.GetData("prop2", string.Empty);
			var prop3 = svlSpecEl.GetData("prop3", string.Empty);
			var prop4 = svlSpecEl.GetData("prop4", string.Empty);
			var prop5 = svlSpecEl.GetData("prop5", string.Empty);
            var prop6 = svlSpecEl.GetData("prop6", string.Empty);
            var newNode = svlSpecEl.Clone();
            // rec_id 0 makes the copy save as a new spec.
            newNode.SetAttr("rec_id", 0, true).SetAttr("edit", string.Empty, true)
				.AppendTo(Q("#goods_spec_list"), true)
				.S("td > widget").SetState(0, ElementState.STATE_DISABLED);
			
			newNode.Field("prop1").SetValue( prop1 == "0" ? string.Empty : prop1 , true);
			newNode.Field("prop2").SetValue( prop2 == "0" ? string.Empty : prop2 , true);
			newNode.Field("prop3").SetValue( prop3 == "0" ? string.Empty : prop3 , true);
			newNode.Field("prop4").SetValue( prop4 == "0" ? string.Empty : prop4 , true);
			newNode.Field("prop5").SetValue( prop5 == "0" ? string.Empty : prop5 , true);
            newNode.Field("prop6").SetValue( prop6 == "0" ? string.Empty : prop6 , true);
        }
        
        [Click("#btn_spec_del")]
        void OnClickDelSpec()
		{
			var svlSpecEl = Q("#goods_spec_list");
			// Two children means the header plus one row, so the last spec cannot be removed.
			if (svlSpecEl.ChildrenCount <= 2)
			{
				Alert("货品至少要有一个规格");
				return;
			}

			var currentEl = svlSpecEl.Q("tr:checked");
			if (currentEl == null)
			{
				Alert("请先选择单品!");
				return;
			}
			
			if (!Confirm("确定删除所选单品吗？")) {
				return;
			}
			
			// Saved rows (rec_id not 0) are kept, flagged deleted and unchecked, so the save sends
			// them with flag 1. Unsaved rows are tagged deleting and destroyed next, since nothing
			// exists for them in the database.
			svlSpecEl.ForEach(element => { 
					if (element.RecId() != 0){
						element.SetAttr("deleted", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true);
					} else {
						element.SetAttr("deleting", string.Empty, true);
					}
				}, "tr:not(.header):checked");
			
			svlSpecEl.S("tr[deleting]").Destroy();
			svlSpecEl.Xcall("refresh_seq");  
		}


        /// <summary>
        /// Set by OnLostFocus and read by OnApplyAll.
        /// </summary>
        uint lastChangeUid; 
	} 
}
