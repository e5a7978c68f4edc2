/*
 * Two dialogs for box codes that read and write the args dictionary passed in by the caller. The
 * first has the user pick one goods spec through a modal picker and fills the spec fields and
 * default quantity from the database. It also fetches a box code value, then stages the spec
 * through sys_import_tmp and inserts box codes, returning the rows under args["rows"]. The second
 * pages a searchable list and copies checked rows into a detail list. On save it returns the
 * detail rows' ids, quantities and spec ids.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
	#region 新建箱码
	[Window( Title = "新建箱码", View = "goods/goods_boxcode/goods_boxcode_add.html", Style = Style.WS_DLGFRAME, Width = 350, Height = 350 )]
	class GoodsBoxcodeAddWindow : BaseWindow<Dictionary<String, Object>>
	{
		protected override void OnLoad ()
		{
			// When the caller supplies an owner, it is preset here and later passed to the spec
			// picker through ret_args.
			if ( args.ContainsKey( "owner_id" ) )
			{
				Q( "[field='owner_id']" ).SetValue( args[ "owner_id" ], true );
			}
		}
		protected override void OnUnload ()
		{

		}

		/// <summary>
		/// 点击选择按钮
		/// </summary>
		[Click( "#btn_sel_spec" )]
		private void OnClickSelectSpec() 
		{
			// ret_args is both input and output: the picker receives owner_id and single set to 1,
			// and on success the chosen spec_id is read back from the same dictionary.
			Dictionary<String, Object> ret_args = new Dictionary<string, object>();
			ret_args[ "owner_id" ] = Q( "[field='owner_id']" ).GetValue();
			ret_args[ "single" ] = 1;

			// Any result other than 1 counts as no selection and leaves the form unchanged.
			Int32 val = DoModal<GoodsSpecSelectWindow, Dictionary<string,Object>>(null, ret_args, null);
			//没有选择货品
			if ( val != 1 )
			{
				return;
			}

			// The spec is reloaded by id so every field comes from the database; a null row alerts
			// and stops.
			Row spec_row = DB.Row( "goods_spec_get_by_spec_id", ret_args[ "spec_id" ] );
			if ( spec_row == null )
			{
				Alert( "查询货品出错" );
				return;
			}

			Q( "[field=spec_id]" ).SetValue( spec_row[ "spec_id" ], true );
			Q( "[field=spec_no]" ).SetValue( spec_row[ "spec_no" ], true );
			// owner_id is overwritten with the spec's owner, even if it was preset on load.
			Q( "[field=owner_id]" ).SetValue( spec_row[ "owner_id" ], true );
			Q( "[field=goods_no]" ).SetValue( spec_row[ "goods_no" ], true );
			Q( "[field=goods_name]" ).SetValue( spec_row[ "goods_name" ], true );
			// A truthy unit_ratio becomes the default quantity as an integer, e.g. a ratio of 12
			// gives num 12; an empty or zero ratio sets num to 0, which OnClickAdd then rejects.
			if ( spec_row[ "unit_ratio" ].ToString().ToBool() )
			{
				Int32 ans = spec_row[ "unit_ratio" ].ToDecimal().ToInteger();
				Q( "[field=num]" ).SetValue( ans, true );
			}
			else
			{
				Q( "[field=num]" ).SetValue( 0, true );
			}
		}

		/// <summary>
		/// 点击箱码生成按钮
		/// </summary>
		[Click( "#btn_create" )]
		private void OnClickCreate()
		{
			// Asks the database for a value keyed by goods_boxcode and copies its name column into
			// boxcode_no; each click replaces the field.
			Row row = DB.Row( "gain_fn_sys_no_value", "goods_boxcode" );
			Q( "[field='boxcode_no']" ).SetValue(row["name"].ToString(), true);
		}
		/// <summary>
		/// 点击添加按钮
		/// </summary>
		[Click( "#btn_add" )]
		private void OnClickAdd()
		{
			// Checks run in the order spec, quantity, box code, and the first failure alerts
			// before any database call.
			if ( Q( "[field='spec_no']" ).GetValue().ToString().IsNullOrEmpty() )
			{
				Alert( "没有选择货品" );
				return;
			}
			if ( !Q( "[field=num]" ).GetValue().ToBool() )
			{
				Alert( "货品数量不能为空或0" );
				return;
			}
			if ( Q( "[field='boxcode_no']" ).StringValue.IsNullOrEmpty() )
			{
				Alert( "箱码不能为空" );
				return;
			}
            List<Object> par1 = new List<Object>();
            Object spec_id = Q("[field='spec_id']").GetValue();
            Object owner_id = Q("[field='owner_id']").GetValue();
            Object num = Q("[field='num']").GetValue();
            // A one-element list holding [spec_id, owner_id, 1] is sent as JSON to sys_import_tmp
            // ahead of the insert; the entered quantity is not in that array but goes to
            // goods_boxcode_insert with the box code.
            par1.Add(new Object[] { spec_id, owner_id, 1 });
            DB.Exec("sys_import_tmp", JSON.Stringify(par1));
            //执行插入
            RowSet row = DB.Rows("goods_boxcode_insert", num, Q("[field='boxcode_no']").StringValue);
            
            args["rows"] = row;
			Alert( "生成成功!" );
			EndDialog(1);
		}
	}
	#endregion

	#region 添加箱码
	[Window(Title = "添加箱码", View = "goods/goods_boxcode/goods_boxcode_select.html", Style = Style.WS_DLGFRAME, Width = 1024, Height = 600)]
	class GoodsBoxcodeSelectWindow : BaseWindow<Dictionary<String, Object>>
	{

		protected override void OnLoad()
		{
			// A positive owner_id fixes the owner filter and disables it; a zero or missing value
			// leaves it editable.
			if (args.ContainsKey("owner_id") && args["owner_id"].ToInteger() > 0)
			{
				Q("#owner_id").SetValue(args["owner_id"], true).SetState(ElementState.STATE_DISABLED, 0, true);
			}

			OnClickSearch();
		}

		protected override void OnUnload()
		{

		}
		/// <summary>
		/// 查询按钮
		/// </summary>
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			String query_param = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#goods_boxcode_list").DbPageBind("goods_boxcode_query", query_param);
		}
		/// <summary>
		/// 双击或菜单选择
		/// </summary>
		//如果左侧的行被双击了  会把左侧的行插入到右侧的行
		[DblClickTR("#goods_boxcode_list")]
		[Command("#mnu_select")]
		private void OnDbClickGoodsList()
		{
			Int64 lastRecId = 0;
			//如果左侧的行被选中了
			ForEach((Element element) =>
			{
				//element:表示左侧的行
				Dictionary<String, Object> vals = element.Inputs("[field]:not([not_update]):not([not_insert])");
				vals["number"] = 1;//修改vals中的东西 ---》想右侧赋值的item
				Int64 rec_id = element.RecId();//获取行号

				// Rows match by rec_id: a new one is cloned from the template with number 1, and a
				// repeat increments number, so adding the same row three times gives one row with
				// number 3.
				Element e = Q(String.Format("#goods_boxcode_detail_list > tr[rec_id={0}]", rec_id));

				if (e == null)
				{
					//从左侧复制一行到右侧
					Q("#goods_boxcode_temp > tr").Clone().AppendTo(Q("#goods_boxcode_detail_list"), true)
						.Bind(vals, null, null, null).SetAttr("rec_id", rec_id, true).SetData("spec_id", element.GetData("spec_id", 0));
				}
				else
				{
					Element num_e = e.Field("number");
					num_e.SetValue(num_e.GetValue().ToInteger() + 1, true);
				}
				lastRecId = rec_id;
			}, "#goods_boxcode_list > tr:checked");

			//选中新添加行到右侧列表
			if (lastRecId != 0)
			{
				// Clearing the selection first leaves only the last handled row checked and
				// scrolled into view.
				Q("#goods_boxcode_detail_list").Xcall("unselect_all"); //先取消全部选中 再选中新添加行 避免重复选中
				Element select_element = Q(String.Format("#goods_boxcode_detail_list > tr[rec_id={0}]", lastRecId));
				select_element.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
			}
		}

		/// <summary>
		/// 清空按钮
		/// </summary>
		 [Click("#btn_clear")]
		private void OnClickClear()
		{
            Q("#goods_boxcode_detail_list").ListViewClear();
		}

		/// <summary>
		/// 删除按钮 or 双击右侧列表
		/// </summary>
		[Click("#btn_delete")]
		[DblClickTR("#goods_boxcode_detail_list")]
		private void OnClickDelete()
		{
			Element checkedList = Q("#goods_boxcode_detail_list > tr:checked");
			if (checkedList == null)
			{
				Alert("请选择要删除的记录");
				return;
			}
			S("#goods_boxcode_detail_list >tr:checked").Destroy();
		}
		/// <summary>
		/// 保存 ： 传参到调用本窗口的函数里面
		/// </summary>
		[Click("#btn_save")]
		private void OnClickSave()
		{
			// An empty detail list alerts and stops; numArr and specIds are filled in one pass so
			// they line up index by index, with spec_id falling back to 0 when the row has no such
			// data.
			List<Int64> recIds = Q("#goods_boxcode_detail_list").AllRowsId();
			if (recIds.Count == 0)
			{
				Alert("请选择货品");
				return;
			}
			List<Object> numArr = new List<Object>();//声明一个集合 存储数量数据
			List<Int32> specIds = new List<int>();
			//获取右侧列表
			ForEach((Element element) =>
			{
				numArr.Add(element.Field("number").GetValue()); 
				specIds.Add(element.GetData("spec_id" , 0));
			}, "#goods_boxcode_detail_list>tr:not(.header)");
			args["recIds"] = recIds;
			args["numArr"] = numArr;
			args["specIds"] = specIds;
			EndDialog(1);
		}
	}
	#endregion
}
