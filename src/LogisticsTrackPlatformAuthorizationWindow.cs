/*
 * Lists logistics-tracking platform authorizations and lets the user add, edit, enable or disable
 * them. The second class is the dialog used for both adding and editing. The list window fills an
 * argument dictionary from the checked row and opens the dialog modally. When the dialog ends with
 * 1 after a successful insert or update, the list is refreshed. Enable and disable first hand the
 * selected ids to the "sys_import_tmp" call, then run a query that returns one row per failure,
 * and those rows are shown in an error list.
 */
using RaldeRix.Model;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "statistic/sta_send/logistics_track_platform_authorization.html", Title = "物流追踪平台授权", Width = 1024, Height = 640)]
    class LogisticsTrackPlatformAuthorizationWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Loading runs the same query as the search button, so the list is filled as soon as
            // the window opens.
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {

            // Only inputs inside the ".flat_bar" toolbar that carry a "qp" attribute become query
            // parameters. DbPageBind then loads the paged result into the list.
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#platform_authorization_list").DbPageBind("logistics_track_platform_authorization_query", queryParams);
        }

        [Htmlayout.Click("#btn_new")]
        void OnClickNew()
        {
            var args = new Dictionary<string, object>();
            // An empty argument dictionary has no "rec_id", so the dialog's save takes the insert
            // path rather than the update path.
            if (DoModal<LogisticsPlatAuthorizationformAddWindow, Dictionary<string, object>>(null, args) == 1)
            {
                this.Q("#platform_authorization_list").Xcall("refresh");
            }
        }

        [Htmlayout.Click("#btn_modify")]
        [Htmlayout.DblClickTR("#platform_authorization_list>tr:not(.header)")]
        void OnClickModity()
        {
            var args = new Dictionary<string, object>();
            Element currentRow = this.Q("#platform_authorization_list > tr:checked");
            if (currentRow == null)
            {
                Alert("请选择要修改的平台");
                return;
            }
            // rec_id marks this as an edit: the dialog's save switches to the update query
            // whenever this key is present.
            args["rec_id"] = currentRow.RecId();
            args["auth_name"] = currentRow.GetData("auth_name","");
            int platformType = currentRow.GetData("track_platform", 0);
            // Platform types 1 and 4 are refused here, before any credentials are read, so those
            // rows never reach the edit dialog.
            if(platformType ==1 || platformType ==4)
            {
                Alert("默认轨迹追踪平台不能修改");
                return;
            }
            args["track_platform"] = platformType;
            string  track_auth= currentRow.GetData("track_auth","");
            var json = new Dictionary<string, object>();
            // track_auth holds the credentials as JSON. The decoded dictionary supplies customer
            // number and password for type 2, customer number only for type 3, and nothing for any
            // other type.
            json = (Dictionary<string, object>)CommonUtil.JSON.SafeDecode(track_auth, json);
            if (platformType == 2)
            {
                args["customer_no"] = json["customer_no"];
                args["password"] = json["password"];
            }
            else if (platformType == 3)
            {
                args["customer_no"] = json["customer_no"];
            }

            if (DoModal<LogisticsPlatAuthorizationformAddWindow, Dictionary<string, object>>(null, args) == 1)
            {
                this.Q("#platform_authorization_list").Xcall("refresh");
            }
        }

        [Htmlayout.Click("#btn_disable")]
        void OnClickDisable(Element e)
        {
            var selectIds = this.Q("#platform_authorization_list").SelectedRowsId(false);

            if (selectIds.Count == 0)
            {
                Alert("请选择要停用的平台");
                return;
            }

            // The disable query below is called without arguments, so the selected ids reach it
            // only through this preceding import call; the two calls must stay in this order.
            DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(selectIds) });


            // Each returned row names one authorization that could not be disabled and gives the
            // reason; an empty result means every selected row was disabled.
            var error = DB.Rows("logistics_track_platform_authorization_disabled");

            if (error.Count > 0)
            {
                var param = new ErrorListParams();
                param.Title = "停用失败原因";
                param.Head = new TupleList { { "auth_name", "物流授权名称" },  { "message", "错误原因" } };
                param.Rows = error;
                DoModal<ErrorListWindow, ErrorListParams>(null, param);
            }
            else
            {
                Alert("停用成功！");
            }

            // The refresh runs in both outcomes, after the modal error list has been closed.
            this.Q("#platform_authorization_list").Xcall("refresh");
        }

        [Htmlayout.Click("#btn_enable")]
        void OnClickEnable()
        {
            var selectIds = this.Q("#platform_authorization_list").SelectedRowsId(false);

            if (selectIds.Count == 0)
            {
                Alert("请选择要启用的平台");
                return;
            }

            // Same import-then-query order as disabling, here feeding the enable query.
            DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(selectIds) });


            var error = DB.Rows("logistics_track_platform_authorization_enabled");

            if (error.Count > 0)
            {
                var param = new ErrorListParams();
                param.Title = "启用失败原因";
                param.Head = new TupleList { { "auth_name", "物流授权名称" }, { "message", "错误原因" } };
                param.Rows = error;
                DoModal<ErrorListWindow, ErrorListParams>(null, param);
            }
            else
            {
                Alert("启用成功！");
            }

            this.Q("#platform_authorization_list").Xcall("refresh");
        }
    }


    [Htmlayout.Window(View = "statistic/sta_send/logistics_track_platform_authorization_add.html", Title = "平台授权设置", Width = 300, Height = 300)]
    class LogisticsPlatAuthorizationformAddWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Platform type currently chosen; it starts at 2 and is overwritten from the arguments or
        /// the select.
        /// </summary>
        int trackPlatform = 2;
        protected override void OnLoad()
        {
            // Arguments for a new entry are an empty dictionary, so nothing is prefilled; edit
            // arguments carry the fields read from the list row.
            if (args != null && args.Count>0)
            {
                if (args.ContainsKey("auth_name"))
                {
                    Q("#auth_name").SetValue(args["auth_name"].ToString(),true);
                }
                if (args.ContainsKey("track_platform"))
                {
                    trackPlatform = args["track_platform"].ToInteger();
                    Q("#track_platform").SetValue(trackPlatform,true);
                    // PlatformChanged shows the fields for the type and clears both credential
                    // inputs. It must therefore run before customer_no and password are filled
                    // below, or it would wipe the loaded values.
                    PlatformChanged();
                }
                if (args.ContainsKey("customer_no"))
                {
                    Q("#customer_no").SetValue(args["customer_no"].ToString(), true);
                }
                if (args.ContainsKey("password"))
                {
                    Q("#password").SetValue(args["password"].ToString(), true);
                }
            }
        }


        [Htmlayout.SelectChanged("#track_platform")]
        void PlatformChanged()
        {
            // Type 2 shows both the customer number and password blocks, and type 3 shows only the
            // customer number. Any other value leaves visibility and inputs unchanged. Both known
            // types clear the inputs, so credentials entered for one platform are not saved under
            // another.
            trackPlatform = Q("#track_platform").IntegerValue;
            if (trackPlatform == 2)
            {
                Q("#no_div").SetStyleAttr("display", "block");
                Q("#password_div").SetStyleAttr("display", "block");
                Q("#customer_no").SetValue("");
                Q("#password").SetValue("");
                
            }
            else if (trackPlatform == 3)
            {
                Q("#no_div").SetStyleAttr("display", "block");
                Q("#password_div").SetStyleAttr("display", "none");
                Q("#customer_no").SetValue("");
                Q("#password").SetValue("");

            }
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;
            
            Dictionary<string, object> paramters = new Dictionary<string, object>();
            paramters["auth_name"] = this.Q("#auth_name").StringValue;
            paramters["track_platform"] = this.Q("#track_platform").IntegerValue;



            // Both keys are always written. A type 3 entry therefore stores an empty password in
            // track_auth, since that input is cleared and hidden for type 3.
            var value = new Dictionary<string,object> {
                {"customer_no",Q("#customer_no").StringValue},
                {"password",Q("#password").StringValue
                }
            };
            string jsonStr = fastJSON.JSON.ToJSON(value);
            paramters["track_auth"] = jsonStr;

            try
            {
                // Presence of rec_id, set only by the list window's edit path, chooses update over
                // insert.
                if (args != null && args.ContainsKey("rec_id"))
                {
                    paramters["rec_id"] = args["rec_id"].ToInteger();
                    DB.Exec("logistics_track_platform_authorization_update", paramters);
                }
                else
                {
                    DB.Exec("logistics_track_platform_authorization_insert", paramters);
                }
            }
            catch (DbException err)
            {
                // A violation of the unique key named here is shown as a duplicate-name message.
                // The dialog stays open so the name can be changed.
                ShowException(err, new Dictionary<string, string> { { "UK_logistics_platform_authorization", "授权名称不能重复" } });
                return;
            }

            Alert("保存成功！");
            // Result 1 tells the list window to refresh.
            EndDialog(1);
        }
    }
}
