/*
 * Lists goods-to-position records with paging and searching, and handles add, modify, delete and
 * import. Search builds query parameters from the toolbar inputs. Add and modify open
 * GoodsPositionDetailWindow and refresh the list on IDOK. Delete sends the selected ids in one
 * call and shows the rows that failed. Import runs through the import control's Xcall.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;

namespace RaldeRix.Control
{
	[Window(View = "setting/basic/position/goods_position.html", Title = "货品货位", Style = Style.WS_OVERLAPPED, Width = 400, Height = 250)]
	class GoodsPositionWindow : BaseWindow<object>
	{
		public GoodsPositionWindow()
		{
		}

		protected override void OnLoad()
		{
			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			// Only inputs marked [qp] inside .flat_bar become query parameters.
			string qp = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#goods_position_list").DbPageBind("cfg_goods_position_query", qp);
		}

        [Click("#btn_delete_goods_position")]
        void OnClickDeleteGoodsPosition()
        {
            var idList = this.Q("#goods_position_list").SelectedRowsId();

            if (idList.Count == 0)
            {
                Alert("请选择要删除的货品货位");
                return;
            }
            if (!Confirm("确定要删除该货品货位？")) return;
            // All selected ids are packed by DB.ImportArray into one string for a single delete
            // call.
            string strIds = DB.ImportArray(idList);

            // Each returned row is a failure keyed by rec_id. The list is searched again
            // afterward, whether or not there were failures.
            RowSet errList = DB.Rows("cfg_goods_position_delete", strIds);
            if (errList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "货品货位删除失败原因",
                        Key = "rec_id",
                        Head = new TupleList
                        {
                            { "position_no", "货品货位" },
                            { "error", "失败原因" }
                        },
                        Rows = errList
                    });
            }

            OnClickSearch();
        }

		[Click("#btn_add_goods_position")]
		void OnClickAddGoodsPosition()
		{
			if (((Window)this).DoModal("GoodsPositionDetailWindow", null, null) == IDOK)
			{
				this.Q("#goods_position_list").Xcall("refresh");
				return;
			}
		}

        [Click("#btn_chg_goods_position")]
		void OnClickModGoodsPosition()
		{
			// Only the first checked row is edited, even when several are checked.
			Element detail = Q("#goods_position_list > tr:checked");
			if (detail == null)
			{
				Alert("请选择需要修改的货品");
				return;
			}
			int recId = (int)detail.RecId();
			//修改货品货位中，现有有库存的为选择行，则不能被修改
			Row row = DB.Row("stock_spec_position_get_stock_num", recId);
			// Any nonzero stock, negative included, blocks editing. A missing stock row allows it.
			if (row != null && row["stock_num"].ToDecimal() != 0)
			{
				Alert("所选择的货品货位有库存，不能修改！");
				return;
			}


			if (this.DoModal<GoodsPositionDetailWindow, int>(null, recId, null) == IDOK)
			{
				this.Q("#goods_position_list").Xcall("refresh");
				return;
			}
		}

        [Click("[import_code='goods_position'] button")]
		void OnImportGoodsPosition(Element btn)
		{
			// A dictionary result carries an error message. Otherwise a result of 0 means failure
			// and any other value means success.
			object ret = Q("[import_code=goods_position]").Xcall("import", 0);
			if (ret is Dictionary<string, object>)
			{
				Alert((string)(((Dictionary<string, object>)ret)["error"]));
				return;
			}

			if (ret.ToInteger() == 0)
			{
				Alert("导入失败");
			}
			else
			{
				Alert("导入成功");
				Q("#goods_position_list").Xcall("refresh");
			}
		}
	}
}
