/*
 * Browser login window that waits for a page whose address contains the success part. When one
 * loads, it records that address and the document cookies and then closes, and the caller reads
 * Success afterward.
 */
using System.Drawing;
using System.Windows.Forms;
using AlsaLix.Tools;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 网页登录: 地址包含 successPart 时记下地址与 Cookie 并关闭
    /// </summary>
    internal class WebLogin : Form
    {
        private readonly string _successPart;

        private WebBrowser Browser;

        public WebLogin(string url, string successPart)
        {
            InitializeComponent();
            _successPart = successPart;
            Browser.Navigate(url);
        }

        public bool Success { get; private set; }

        public string SuccessUrl { get; private set; }

        public Cookies UserCookies { get; private set; }

        private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Once Success is set, later page loads are ignored, so the values are captured once.
            if (Success || !Browser.Url.ToString().Contains(_successPart))
            {
                return;
            }
            Success = true;
            SuccessUrl = Browser.Url.ToString();
            // If Document is null, a null cookie string is passed to Cookies.
            UserCookies = new Cookies(Browser.Document?.Cookie);
            Close();
        }

        private void InitializeComponent()
        {
            this.Browser = new WebBrowser();
            this.SuspendLayout();
            // 
            // Browser
            // 
            this.Browser.Dock = DockStyle.Fill;
            this.Browser.Name = "Browser";
            this.Browser.ScriptErrorsSuppressed = true;
            this.Browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.Browser_DocumentCompleted);
            // 
            // WebLogin
            // 
            this.ClientSize = new Size(1000, 640);
            this.Controls.Add(this.Browser);
            this.Name = "WebLogin";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "登录";
            this.ResumeLayout(false);
        }
    }
}
