/*
 * Shows the positions in one position group, given by args["group_id"], and deletes the checked
 * ones from that group after confirmation. The group id is written into the query field and its
 * state changed so every search stays scoped to that group.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/position/group_del_pos.html", Title = "删除货位", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    class GroupDelPositionWindow : BaseWindow<Dictionary<string, object>>
    {
        private ErrorListWindow errorWin;
        public GroupDelPositionWindow() { }

        protected override void OnLoad() 
        {
            // Fills the position type filter from cfg_warehouse_position_type before the first
            // search.
            Q("#position_type").DbBindSelect("cfg_warehouse_position_type", false);
            Q("[qp = group_id]").SetValue(args["group_id"]).SetState(ElementState.STATE_DISABLED,0);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                if(errorWin != null)
                {
                    // Closes any open error list with this window; a DbException raised while
                    // closing is ignored so unloading still completes.
                    errorWin.EndDialog(1);
                }
            }
            catch(DbException)
            {

            }
            errorWin = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#position_list").DbPageBind("cfg_warehouse_group_detail_get_by_condition",qp);
        }

        [Click("#pos_del_all")]
        private void OnClickDeletePosition()
        {
            List<Int64> ids = Q("#position_list").SelectedRowsId(false);
            if(ids.Count == 0)
            {
                Alert("请选择要删除的货位");
                return ;
            }

            if (!Confirm("确定要删除所选货位吗？"))
            {
                return;
            }

            string strList = Model.DB.ImportArray(ids);
            // Deletion is scoped to the current group, with the selected position ids passed as
            // the imported array string.
            Model.DB.Exec("cfg_warehouse_group_detail_delete_by_positionId", args["group_id"], strList);
            Q("#position_list").Xcall("refresh");            
            Alert("删除成功！");
        }
    }
}
