/*
 * Lists virtual owners, searched by the .flat_bar query fields, and opens an edit dialog to add or
 * change one. The list is refreshed when the dialog returns 1. Clicking a row binds the bottom
 * tabs with its id: one tab shows the related owners and the other the owner's log.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "setting/basic/goods_owner/virtual_goods_owner.html",
                        Style = Htmlayout.Style.WS_OVERLAPPEDWINDOW, //生成对话框
                        Title = "虚拟货主管理", Width = 900, Height = 650)]
    public class VirtualGoodsOwnerWindow : BaseWindow<Object>
    {
        public VirtualGoodsOwnerWindow()
        {
        }

        protected override void OnLoad()
        {
            OnSearch();
        }
        protected override void OnUnload()
        {

        }

        [Htmlayout.Click("#btn_add")]
        private void OnClickAddOwner()
        {
            Dictionary<String, Object> p = new Dictionary<String, Object>();
            // An empty dictionary with no virtual_owner_id is passed, unlike the change path,
            // which passes the selected row's id.
            if (DoModal<VirtualOwnerEditWindow, Dictionary<String, Object>>(null, p) == 1)
            {
                Q("#virtual_owner_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// The change button and a double-click on a row share this handler.
        /// </summary>
        [Htmlayout.Click("#btn_chg"),
         Htmlayout.DblClickTR("#virtual_owner_list")]
        private void OnClickChgOwner()
        {
            Htmlayout.Element item = Q("#virtual_owner_list > tr:checked");
            if (item == null)
            {
                Alert("选择的虚拟货主无效,请重新选择!", false, "旺店通WMS");
                return;
            }

            Dictionary<String, Object> args = new Dictionary<String, Object>()
            {
                {"virtual_owner_id", item.RecId()}
            };
            if (DoModal<VirtualOwnerEditWindow, Dictionary<String, Object>>(null, args) == 1)
            {
                Q("#virtual_owner_list").Xcall("refresh");
            }
        }

        [Htmlayout.Click("#btn_search")]
        private void OnSearch()
        {
            String criteria = ToQueryParam(".flat_bar", "[qp]");
            // The whole result is bound without paging.
            Q("#virtual_owner_list").DbBind("sys_virtual_owner_query", criteria);
        }

        [Htmlayout.ClickTR("#virtual_owner_list")]
        void OnSelectSpecList()
        {
            Htmlayout.Element item = Q("#virtual_owner_list > tr:checked");
            if (item == null)
                return;
            Int64 recId = item.RecId();

            BindTab("#bottom_tabs", new Action<String, Htmlayout.Element, Int64>(OnBindTab), recId);
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            //Tab切换时,自动超找
            OnSelectSpecList();
        }

        private void OnBindTab(String name, Htmlayout.Element el, Int64 virtualOwnerId)
        {
            // Both tabs bind lists found through the window's Q rather than through the tab
            // element passed in, and any other tab name loads nothing.
            switch (name)
            {
                case "owner_list":
                    Q("#owner_list").DbBind("sys_virtual_owner_relationship_get", virtualOwnerId);
                    break;
                case "sys_virtual_owner_log":
                    Q("#sys_virtual_owner_log_list").DbBind("sys_virtual_owner_log_get", virtualOwnerId);
                    break;
            }
        }
    }
}
