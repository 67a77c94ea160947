/*
 * xUnit tests that drive Form1 through its caption and buttons while watching what the browser
 * asks the network for. Every form runs on one shared STA thread fed by a queue, and each test
 * instance starts a loopback proxy and makes it the default web proxy, so page fetches pass
 * through it and are recorded. Tests then pump the message loop until a recorded request line or a
 * caption appears, giving up after 20 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace WebView2App.Tests
{
    public class Form1Tests : IDisposable
    {
        // Mono's WinForms posts every await continuation to the thread that made its first control,
        // so all the tests drive their forms on this one thread.
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// One background STA thread runs queued actions in order for the whole test run; being a
        /// background thread, it does not keep the process alive.
        /// </summary>
        static Form1Tests()
        {
            var ui = new Thread(() => { foreach (Action action in uiWork.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        // A proxy on 127.0.0.1 that records each request line, serves a GET a page titled after the
        // address asked for, and refuses CONNECT.
        private readonly TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();

        /// <summary>
        /// Port 0 lets the system pick a free port; the real port is read from LocalEndpoint after
        /// Start has bound it.
        /// </summary>
        public Form1Tests()
        {
            proxy.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
        }

        public void Dispose()
        {
            proxy.Stop();
        }

        // Runs a test on the UI thread against a shown Form1, which it disposes afterwards.
        private static void WithForm(Action<Form1> test)
        {
            // The failure is caught on the UI thread and rethrown here with its original stack;
            // done is set after the catch, so Wait returns even when the test throws.
            Exception failure = null;
            var done = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                try
                {
                    using (var form = new Form1())
                    {
                        form.Show();
                        test(form);
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
                done.Set();
            });
            done.Wait();
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private void Serve()
        {
            try
            {
                while (true)
                    using (TcpClient client = proxy.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    {
                        // Reads the request line, then skips header lines up to the blank line (or
                        // end of stream) before answering.
                        string line = reader.ReadLine();
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        requests.Enqueue(line);
                        string[] parts = line.Split(' ');
                        string body = parts[0] == "CONNECT" ? "" : "<html><title>Served " + parts[1] + "</title></html>";
                        string status = body == "" ? "403 Forbidden" : "200 OK\r\nContent-Type: text/html; charset=utf-8";
                        // Content-Length counts UTF-8 bytes, not characters, so non-ASCII
                        // addresses still match the body length.
                        byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body)
                            + "\r\nConnection: close\r\n\r\n" + body);
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// DoEvents runs the continuations posted to this thread; without it, a wait here would
        /// block the very work it waits for.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        [Fact]
        public void StartOpensTheHomePageAndCaptionFollowsIt()
        {
            WithForm(form =>
            {
                Assert.Equal("Leon服务 - 就绪", form.Text);
                // The refused CONNECT makes the fetch fail, and the address then stands as the
                // title, so the caption shows the URL.
                Pump(() => requests.Contains("CONNECT www.bing.com:443 HTTP/1.1"));
                Pump(() => form.Text == "Leon服务 - https://www.bing.com");
            });
        }

        [Fact]
        public void EachButtonOpensItsOwnSiteAndTheCaptionTakesItsTitle()
        {
            WithForm(form =>
            {
                var sites = new Dictionary<string, string>
                {
                    ["线路图"] = "http://map.site.example/",
                    ["平面图"] = "http://server.example:8001/",
                    ["登陆系统"] = "http://login.site.example/",
                    ["官网"] = "https://docs.site.example/vitepress/teach/mtr7180.html",
                    ["BratadorAPP"] = "https://app.site.example/",
                    ["BratadorAPP(备用）"] = "http://server.example:8010/index.php",
                    ["BratadorGit"] = "http://server.example:2000/",
                };
                // Waits for the home page first, so later caption changes come from the clicks.
                Pump(() => form.Text.StartsWith("Leon服务 - https://"));
                Button[] buttons = form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().ToArray();
                // The expected texts must match the panel's buttons in order.
                Assert.Equal(sites.Keys, buttons.Select(b => b.Text));
                foreach (Button button in buttons)
                {
                    var address = new Uri(sites[button.Text]);
                    button.PerformClick();
                    // HTTPS fetches are refused, so the caption is the address as written; HTTP
                    // fetches get the proxy's "Served …" title.
                    if (address.Scheme == "https")
                    {
                        Pump(() => requests.Contains("CONNECT " + address.Host + ":443 HTTP/1.1"));
                        Pump(() => form.Text == "Leon服务 - " + address.OriginalString);
                    }
                    else
                    {
                        Pump(() => requests.Contains("GET " + address + " HTTP/1.1"));
                        Pump(() => form.Text == "Leon服务 - Served " + address);
                    }
                }
            });
        }

        [Fact]
        public void ClosingDisposesTheBrowser()
        {
            WithForm(form =>
            {
                WebView2 browser = form.Controls.OfType<WebView2>().Single();
                bool disposedWhenClosing = false;
                // True only if the browser is already disposed when FormClosing reaches this
                // handler.
                form.FormClosing += (sender, e) => disposedWhenClosing = browser.IsDisposed;
                // Lets the first navigation finish before closing.
                Pump(() => form.Text.StartsWith("Leon服务 - https://"));
                form.Close();
                Assert.True(disposedWhenClosing);
            });
        }
    }
}
