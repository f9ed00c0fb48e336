/*
 * Renders a SharePoint web part form in which the current Windows user enters an old password and
 * a new one twice, then changes that password through System.DirectoryServices.
 * CreateChildControls builds nine controls in a fixed order, and Render writes them in that order.
 * The button click runs onClick, which compares the two new entries and then takes either the
 * local-machine path or the domain path. Both change methods report the outcome as a string shown
 * in lblInfo, catching exceptions instead of throwing them.
 */
using System;
using System.Xml.Serialization;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.DirectoryServices;


namespace AlneTra
{
    [Guid("84a42f31-73d9-480c-9e34-ec647a21d605")]
    public class AlneTra : System.Web.UI.WebControls.WebParts.WebPart
    {
        private System.Web.UI.WebControls.Label lblTitle;
        private System.Web.UI.WebControls.Label lbloldPass;
        private System.Web.UI.WebControls.TextBox tboldPass;
        private System.Web.UI.WebControls.Label lblnewPass;
        private System.Web.UI.WebControls.TextBox tbnewPass;
        private System.Web.UI.WebControls.Label lblnewPass2;
        private System.Web.UI.WebControls.TextBox tbnewPass2;
        private System.Web.UI.WebControls.Label lblInfo;
        private System.Web.UI.WebControls.Button btOK;
        public AlneTra()
        {
            // WebPartExportMode.All lets every property of the part be included when it is
            // exported, not only the non-sensitive ones.
            this.ExportMode = WebPartExportMode.All;
        }
        protected override void CreateChildControls()
        {

            // Setting ChildControlsCreated and clearing Controls before adding means the set is
            // rebuilt from scratch rather than appended to. The AddAt indices 0 to 8 fix the order
            // that Render walks.
            ChildControlsCreated = true;
            Controls.Clear();
            this.lblTitle = new System.Web.UI.WebControls.Label();
            this.lblTitle.ID = "lblTitle";
            this.lblTitle.Font.Bold = true; 
            // The text before the first space is the user name, which onClick cuts back out for
            // the local change. For example, a title starting "user1 " yields "user1".
            this.lblTitle.Text = Environment.UserName + " 请修改密码：";
            // Render adds two line breaks after a control whose nxtLine attribute is "true". The
            // labels marked "false" get no breaks, so each stays on the line of the text box that
            // follows it.
            this.lblTitle.Attributes["NxtLine"] = "true";
            this.Controls.AddAt(0, lblTitle);

            this.lbloldPass = new System.Web.UI.WebControls.Label();
            this.lbloldPass.ID = "lbloldPass";
            this.lbloldPass.Text = "原来密码：";
            this.lbloldPass.Attributes["NxtLine"] = "false";
            this.Controls.AddAt(1, lbloldPass);

            this.tboldPass = new System.Web.UI.WebControls.TextBox();
            this.tboldPass.ID = "tboldPass";
            this.tboldPass.TextMode = TextBoxMode.Password;
            this.tboldPass.Attributes["NxtLine"] = "true";
            this.Controls.AddAt(2, tboldPass);

            this.lblnewPass = new System.Web.UI.WebControls.Label();
            this.lblnewPass.ID = "lblnewPass";
            this.lblnewPass.Text = "新的密码：";
            this.lblnewPass.Attributes["NxtLine"] = "false";
            this.Controls.AddAt(3, lblnewPass);

            this.tbnewPass = new System.Web.UI.WebControls.TextBox();
            this.tbnewPass.ID = "tbnewPass";
            this.tbnewPass.TextMode = TextBoxMode.Password;
            this.tbnewPass.Attributes["NxtLine"] = "true";
            this.Controls.AddAt(4, tbnewPass);

            this.lblnewPass2 = new System.Web.UI.WebControls.Label();
            this.lblnewPass2.ID = "lblnewPass2";
            this.lblnewPass2.Text = "验证密码：";
            this.lblnewPass2.Attributes["NxtLine"] = "false";
            this.Controls.AddAt(5, lblnewPass2);

            this.tbnewPass2 = new System.Web.UI.WebControls.TextBox();
            this.tbnewPass2.ID = "tbnewPass2";
            this.tbnewPass2.Attributes["NxtLine"] = "true";
            this.tbnewPass2.TextMode = TextBoxMode.Password;
            this.Controls.AddAt(6, tbnewPass2);

            this.lblInfo = new System.Web.UI.WebControls.Label();
            this.lblInfo.ID = "lblInfo";
            this.lblInfo.Text = "";
            this.lblInfo.Attributes["nxtLine"] = "true";
            this.Controls.AddAt(7, lblInfo);

            this.btOK = new System.Web.UI.WebControls.Button();
            this.btOK.ID = "btOK";
            this.btOK.Text = "确定";
            this.btOK.Attributes["nxtLine"] = "true";
            // The handler is wired each time the controls are created, so the click raised on
            // postback reaches onClick.
            this.btOK.Click += new EventHandler(onClick);
            this.Controls.AddAt(8, btOK);

        }
        protected void onClick(object sender, EventArgs e)
        {

            // Clearing first keeps a message from an earlier postback from appearing beside this
            // result.
            this.lblInfo.Text = "";

            // The comparison is ordinal, and on a mismatch no change is attempted at all.
            if (tbnewPass.Text != tbnewPass2.Text)
                this.lblInfo.Text = "两次输入不一致！";
            else
            {
                // Equal machine and domain names mean the signed-in account is local to this
                // machine, so the WinNT provider is used. Otherwise the account is treated as a
                // domain account and changed over LDAP.
                if (Environment.MachineName == Environment.UserDomainName)
                {
                    SPSecurity.CodeToRunElevated changeLocalPassword = delegate()
                    {
                        lblInfo.Text = ChangeLocalUserPassword(Environment.MachineName, lblTitle.Text.Substring(0, lblTitle.Text.IndexOf(" ")), tboldPass.Text, tbnewPass.Text, "", "");
                    };

                    // RunWithElevatedPrivileges runs the delegate under the application pool
                    // identity. The user name comes from the lblTitle text fixed in
                    // CreateChildControls, and blank admin credentials are passed.
                    SPSecurity.RunWithElevatedPrivileges(changeLocalPassword);
                }
                else
                {
                    lblInfo.Text = ChangeADUserPassword(Environment.UserDomainName, Environment.UserName, tboldPass.Text, tbnewPass.Text);

                }
            }

        }

        public string ChangeADUserPassword(string DomainName, string UserName, string oldPass, string newPass)
        {
            try
            {
                string LDAPPath = "LDAP://" + DomainName;

                using (System.DirectoryServices.DirectoryEntry ldapEntry = new System.DirectoryServices.DirectoryEntry(LDAPPath, DomainName + "\\" + UserName, oldPass))
                {

                    using (DirectorySearcher dirSearcher = new DirectorySearcher(ldapEntry))
                    {
                        dirSearcher.Filter = "(&(objectClass=user)(sAMAccountName=" + UserName + "))";
                        // FindOne returns null when no account matches the sAMAccountName filter.
                        // The resulting exception lands in the catch and is returned as text.
                        using (System.DirectoryServices.DirectoryEntry user = dirSearcher.FindOne().GetDirectoryEntry())
                        {
                            // ChangePassword is invoked on the underlying ADSI object and needs
                            // the old password; CommitChanges then flushes the entry.
                            user.Invoke("ChangePassword", new object[] { oldPass, newPass });
                            user.CommitChanges();
                        }
                    }
                }

                return "更改域用户密码，操作成功！";
            }
            catch (Exception e)
            {
                return ("更改失败,错误信息:" + e.Message);
            }
        }
        public static string ChangeLocalUserPassword(string LocalHostName, string UserName, string oldPass, string newPass, string AdminName, string AdminPass)
        {
            try
            {
                // The WinNT path names the machine as a computer container. Children.Find throws
                // if no local account of that name exists, which the catch turns into the failure
                // message.
                using (DirectoryEntry localDirectory = new DirectoryEntry("WinNT://" + LocalHostName + ",computer"))
                using (DirectoryEntry childEntry = localDirectory.Children.Find(UserName))
                {
                    childEntry.Invoke("ChangePassword", new object[] { oldPass, newPass });
                    childEntry.CommitChanges();
                    return "更改本机密码，操作成功！";
                }
            }
            catch (Exception ex)
            {
                return ("更改失败,错误信息:" + ex.Message);
            }

        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // In the designer the controls are built during init so they can be shown. At run time
            // they are built on demand.
            if (this.DesignMode == true)
            {
                this.EnsureChildControls();
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {

            // The foreach casts each child to WebControl, so every control added in
            // CreateChildControls has to be a WebControl or rendering throws InvalidCastException.
            foreach (WebControl ctl in Controls)
            {
                ctl.RenderControl(writer);
                if (ctl.Attributes["nxtLine"] == "true")
                {
                    writer.WriteBreak();
                    writer.WriteBreak();
                }
            }

        }
    }
}
