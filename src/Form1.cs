/*
 * Builds a window with a row of site buttons above an embedded WebView2 browser. The constructor
 * sets the form geometry first, then starts an asynchronous setup. That setup adds the button
 * strip, creates the browser control, waits for its environment and core, enables scripts, dev
 * tools and context menus, and opens a start page. Each button stores its URL in Tag and sends the
 * shared browser there once the core exists. After each completed navigation, the window title is
 * rebuilt from the page's title.
 */
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows.Forms;
using System.Drawing;

namespace WebView2App
{
    public class Form1 : Form
    {
        /// <summary>
        /// Shared by the click and title handlers; its CoreWebView2 stays null until the awaited
        /// setup completes, so both handlers check it.
        /// </summary>
        private WebView2 webView;
        private Panel buttonPanel;
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
            // Called without awaiting: the constructor returns once the first await is pending, so
            // the form can appear before the browser is ready.
            InitializeAsync();
        }

        private async void InitializeAsync()
        {
            try
            {
                // 创建按钮面板
                CreateButtonPanel();
                
                // 创建WebView控件
                webView = new WebView2
                {
                    Location = new System.Drawing.Point(0, 60),
                    Size = new System.Drawing.Size(this.ClientSize.Width, this.ClientSize.Height - 60),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                };
                
                // The 60-pixel top offset matches the button panel height, so with the 1000x700
                // client area the browser starts at 1000x640, and the four anchors keep it filling
                // the remaining space on resize.
                this.Controls.Add(webView);
                webView.BringToFront();
                
                this.Text = "Leon服务 - 正在初始化 WebView2...";

                // 创建WebView2环境
                var environment = await CoreWebView2Environment.CreateAsync(null, null);
                
                // 确保CoreWebView2已初始化
                await webView.EnsureCoreWebView2Async(environment);
                
                // 配置CoreWebView2设置
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Settings.IsScriptEnabled = true;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    
                    // 加载必应首页
                    webView.CoreWebView2.Navigate("https://www.bing.com");
                    // Subscribed only inside this branch, so page titles are never shown if setup
                    // leaves CoreWebView2 null.
                    webView.NavigationCompleted += WebView_NavigationCompleted;
                }
                
                // Also reached when CoreWebView2 is null; an exception skips this line, leaving
                // the initializing title in place.
                this.Text = "Leon服务 - 就绪";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"WebView2初始化失败: {ex.Message}\n\n解决方案：\n1. 确保已安装WebView2运行时\n2. 或安装包含WebView2的Microsoft Edge浏览器\n3. 下载地址：https://developer.microsoft.com/zh-cn/microsoft-edge/webview2/", 
                    "初始化错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CreateButtonPanel()
        {
            buttonPanel = new Panel
            {
                Height = 60,
                Dock = DockStyle.Top,
                BackColor = Color.LightGray
            };

            // Titles and URLs are parallel arrays matched by index, each with seven entries; the
            // loop is bounded by the titles array, so both arrays must keep the same length.
            string[] buttonTitles = { "线路图", "平面图", "登陆系统", "官网", "BratadorAPP", "BratadorAPP(备用）", "BratadorGit" };
            string[] buttonUrls = { 
                "http://map.site.example/",
                "http://server.example:8001",
                "http://login.site.example/",
                "https://docs.site.example/vitepress/teach/mtr7180.html",
                "https://app.site.example/",
                "http://server.example:8010/index.php",
                "http://server.example:2000/"
            };

            for (int i = 0; i < buttonTitles.Length; i++)
            {
                // Buttons are 100 pixels wide on a 110-pixel step from x=10, so the seventh (i=6)
                // starts at x=670 and ends at 770, inside the 800-pixel minimum width.
                Button button = new Button
                {
                    Text = buttonTitles[i],
                    Size = new System.Drawing.Size(100, 30),
                    Location = new System.Drawing.Point(10 + i * 110, 15),
                    Tag = buttonUrls[i],
                    BackColor = Color.FromArgb(0, 120, 215),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                
                button.FlatAppearance.BorderSize = 0;
                button.Click += SiteButton_Click;
                buttonPanel.Controls.Add(button);
            }

            this.Controls.Add(buttonPanel);
        }

        private void SiteButton_Click(object sender, EventArgs e)
        {
            // Buttons exist before setup finishes, so clicks made during initialization fail this
            // check and do nothing.
            if (sender is Button button && button.Tag != null && webView?.CoreWebView2 != null)
            {
                string url = button.Tag.ToString();
                webView.CoreWebView2.Navigate(url);
            }
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // 在UI线程上更新标题
            if (this.InvokeRequired)
            {
                // Marshals to the UI thread when the event arrives elsewhere; both branches set
                // the same text, with a fixed placeholder when the document title is null.
                this.Invoke(new Action(() => {
                    this.Text = $"Leon服务 - {webView.CoreWebView2?.DocumentTitle ?? "未知页面"}";
                }));
            }
            else
            {
                this.Text = $"Leon服务 - {webView.CoreWebView2?.DocumentTitle ?? "未知页面"}";
            }
        }

        /// <summary>
        /// Disposes the browser before the base closing logic runs; the null-conditional covers a
        /// close that happens before setup created the control.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 清理资源
            webView?.Dispose();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the geometry the layout above relies on: a 1000x700 client area, an 800x600 minimum
        /// and a centered start. The icon is loaded from a relative file path during construction.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 700);
            this.Icon = new Icon("favicon.ico");
            this.MinimumSize = new System.Drawing.Size(800, 600);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Leon网站集群";
            this.ResumeLayout(false);
        }
    }
}
