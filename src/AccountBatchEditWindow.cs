/*
 * Lets the user set one login password for a batch of accounts whose ids arrive as the window
 * argument string. On save, the password is validated and checked for strength, then hashed with
 * MD5String and sent with the chosen account type to set_login_account_batch. Any rows the
 * procedure returns are shown in a child error list, which is kept in errorWin so unloading can
 * close it. An empty result ends the dialog with IDOK.
 */
using RaldeRix.Model;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control
{
    //设置批量密码窗口
    [Window(Title = "批量设置登录账号", View = "setting/safety/account_batch_edit.html", Style = Style.WS_OVERLAPPEDWINDOW, Width = 500, Height = 350)]
    class AccountBatchEditWindow : BaseWindow<string>
    {
        /// <summary>
        /// Child error list opened by ShowErrorList; null when none is open.
        /// </summary>
        private ErrorListWindow errorWin;
        //构造方法
        public AccountBatchEditWindow()
        {
        }

        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {

            // Closes a still-open error list together with this window, then drops the reference.
            if(errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
            errorWin = null;
        }

        /// <summary>
        /// Returns true when the password is weak: shorter than 8 characters, or missing a digit, a
        /// letter or a special character. For example, abc12345 sets only 0x01 and 0x02 (flag 3)
        /// and is weak, while abc123!@ reaches 7.
        /// </summary>
        private bool OnWeakPassword(string pwd)
        {
            // Matches one character that is not an ASCII digit, an ASCII letter or a CJK
            // character, so a non-match counts as a letter.
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9a-zA-Z\u4e00-\u9fa5]");
            int pwdLen = pwd.Length;
            if (pwdLen < 8)
            {
                return true;
            }
            //循环遍历密码的每个字符，出现数字则置1位，出现字母则置2位，出现特殊字符则置4位
            //最终根据标志位情况,若标志为7则全部满足，如果小于7，则有空缺项，适当给予提示
            int flag = 0;
            for (int i = 0; i < pwdLen; i++)
            {
                if (pwd[i] >= '0' && pwd[i] <= '9')
                {
                    flag = flag | 0x01;
                }
                else if (!reg.IsMatch(pwd[i].ToString()))
                {
                    flag = flag | 0x02;
                }
                else
                {
                    flag = flag | 0x04;
                }
            }


            if (flag == 7)
            {
                return false;
            }

            return true;
        }

        //校验密码
        private string validatePwd()
        {
            // An empty string signals failure to OnSave, which then stops without saving.
            if (!Validate())
            {
                return string.Empty;
            }
            string pwd = (string)Q("#pwd").GetValue();
            string cpwd = (string)Q("#cpwd").GetValue();

            if (pwd != cpwd)
            {
                Alert("两次输入的密码不一致！");
                return string.Empty;
            }
            return pwd;
        }

        //保存
        [Click("#btn_save")]
        private void OnSave()
        {
            string pwd = validatePwd();
            if (string.IsNullOrEmpty(pwd)  || pwd == string.Empty )
            {
                return ;
            }
            if (OnWeakPassword(pwd))
            {
                Alert("请使用安全密码！至少8个字符，包括字母、数字和特殊字符");
                return;
            }
            string idStr = (string)(this.args);
            int accountType = Q("#select_account_type").IntegerValue;
            Model.RowSet rows;
            try
            {
                // Only the MD5 hash of the password is sent; each returned row describes an
                // account that was not updated.
                rows = Model.DB.Rows("set_login_account_batch", idStr, accountType, pwd.MD5String());
                if(rows.Count > 0)
                {
                    // On any returned error the dialog stays open so the user can read the list.
                    this.ShowErrorList(rows);
                    return;
                }
                Alert("设置成功！");
                this.EndDialog(IDOK);
            }
            catch(System.Exception e)
            {
                this.ShowException(e);
            }
        }

        private bool ShowErrorList(RowSet rows)
        {
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "批量设置登录账号错误列表",
                Key = "rec_id",
                Head = new CommonUtil.TupleList()
                    {
                      { "employee_no", "员工编号" },
                      { "error", "错误原因" }
                },
                Rows = rows
            });
            return true;
        }
    }
}
