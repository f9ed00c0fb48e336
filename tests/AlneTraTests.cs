/*
 * Exercises the AlneTra web part against the directory stub, with accounts kept in a temporary
 * file named by ACCOUNTS_FILE. xUnit builds a new instance of this class for each test, so every
 * test gets its own file and its own part hosted on a fresh Page. Each test then reads the part's
 * label or rendered HTML and checks whether the accounts file was rewritten.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

namespace AlneTra.Tests
{
    public class AlneTraTests
    {
        private string accounts = Path.GetTempFileName();
        private AlneTra part = new AlneTra();
        private string localAccount = "WinNT://" + Environment.MachineName + " " + Environment.UserName + " ";

        public AlneTraTests()
        {
            Environment.SetEnvironmentVariable("ACCOUNTS_FILE", accounts);
            new Page { EnableEventValidation = false }.Controls.Add(part);
        }

        /// <summary>
        /// Fills the three password boxes, then raises btOK's postback event directly, as a click
        /// would. It returns whatever the part wrote to lblInfo.
        /// </summary>
        private string ClickOK(string oldPass, string newPass, string newPass2)
        {
            ((TextBox)part.FindControl("tboldPass")).Text = oldPass;
            ((TextBox)part.FindControl("tbnewPass")).Text = newPass;
            ((TextBox)part.FindControl("tbnewPass2")).Text = newPass2;
            ((IPostBackEventHandler)part.FindControl("btOK")).RaisePostBackEvent("");
            return ((Label)part.FindControl("lblInfo")).Text;
        }

        [Fact]
        public void ShowsTheFormWithTheUsersName()
        {
            StringWriter html = new StringWriter();
            part.FindControl("lblTitle"); // builds the child controls, as the page's PreRender does
            part.RenderControl(new HtmlTextWriter(html));
            Assert.Contains(Environment.UserName + " 请修改密码：", html.ToString());
            // Splitting on the attribute gives one more piece than there are matches, so three
            // password inputs give four pieces.
            Assert.Equal(3, html.ToString().Split(new[] { "type=\"password\"" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void RefusesDifferentNewPasswords()
        {
            File.WriteAllText(accounts, localAccount + "old\n");
            Assert.Equal("两次输入不一致！", ClickOK("old", "new1", "new2"));
            // A refused request must leave the accounts file unchanged.
            Assert.Equal(localAccount + "old\n", File.ReadAllText(accounts));
        }

        [Fact]
        public void ChangesTheLocalPassword()
        {
            File.WriteAllText(accounts, localAccount + "old\n");
            // With the wrong old password, the stub's Invoke throws a COMException, which the part
            // reports behind this prefix.
            Assert.StartsWith("更改失败,错误信息:", ClickOK("wrong", "new", "new"));
            Assert.Equal(localAccount + "old\n", File.ReadAllText(accounts));
            Assert.Equal("更改本机密码，操作成功！", ClickOK("old", "new", "new"));
            // Only the password field of the matching line is replaced.
            Assert.Equal(localAccount + "new\n", File.ReadAllText(accounts));
        }

        [Fact]
        public void ChangesTheDomainPassword()
        {
            File.WriteAllText(accounts, "LDAP://CORP alice old\n");
            // Bad credentials here make the stub's FindOne throw before any search is made.
            Assert.StartsWith("更改失败,错误信息:", part.ChangeADUserPassword("CORP", "alice", "wrong", "new"));
            Assert.Equal("LDAP://CORP alice old\n", File.ReadAllText(accounts));
            Assert.Equal("更改域用户密码，操作成功！", part.ChangeADUserPassword("CORP", "alice", "old", "new"));
            Assert.Equal("LDAP://CORP alice new\n", File.ReadAllText(accounts));
        }
    }
}
