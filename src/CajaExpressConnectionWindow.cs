/*
 * Shows a modal WPF dialog for choosing a Caja Express connection, built entirely in code without
 * XAML. When discovered hosts are passed in, the user can pick one from a list. An expandable
 * section lets the user type a host and an optional port instead. Each button handler records the
 * outcome in Choice, and sets SelectedHost or ManualEndpoint where relevant, before assigning
 * DialogResult, which ends the dialog. The caller reads these properties afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace WPFPasterEditor
{
    public sealed class CajaExpressConnectionWindow : Window
    {
        /// <summary>
        /// Only the four button handlers assign this. Cancel pairs it with a false DialogResult;
        /// Host, Manual and Retry pair it with true.
        /// </summary>
        public CajaConnectionChoice Choice { get; private set; }
        public CajaDiscoveredHost SelectedHost { get; private set; }
        public string ManualEndpoint { get; private set; }

        public CajaExpressConnectionWindow(
            IReadOnlyList<CajaDiscoveredHost> hosts,
            bool incompatibleVersion = false)
        {
            // A null list is treated as empty, so every Count check below hides the list and the
            // connect button instead of throwing.
            hosts = hosts ?? new List<CajaDiscoveredHost>();
            Title = "连接 CAJA EXPRESS";
            ShowInTaskbar = false;
            Width = 430;
            Height = hosts.Count > 0 ? 360 : 300;
            MinWidth = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var root = new StackPanel { Margin = new Thickness(18) };
            Content = root;
            // The incompatibleVersion flag affects only the message shown when no hosts were
            // found; with any host present, the selection prompt wins.
            root.Children.Add(new TextBlock
            {
                Text = hosts.Count == 0
                    ? incompatibleVersion
                        ? "检测到 Caja Express，但版本不兼容。"
                        : "未找到 Caja Express 主机。"
                    : "发现多台 Caja Express，请选择要连接的主机。",
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // Preselecting index 0 means the connect button works without a click in the list. The
            // list collapses entirely when there are no hosts.
            var list = new ListBox
            {
                Height = 95,
                Visibility = hosts.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
                DisplayMemberPath = "DisplayName",
                ItemsSource = hosts,
                SelectedIndex = hosts.Count > 0 ? 0 : -1,
                Margin = new Thickness(0, 0, 0, 10)
            };
            root.Children.Add(list);

            var advanced = new Expander
            {
                Header = "高级设置（手动配置）",
                Margin = new Thickness(0, 0, 0, 12)
            };
            var manual = new StackPanel { Margin = new Thickness(8) };
            advanced.Content = manual;
            manual.Children.Add(new TextBlock { Text = "主机名或 IP" });
            var hostBox = new TextBox { Margin = new Thickness(0, 3, 0, 8) };
            manual.Children.Add(hostBox);
            manual.Children.Add(new TextBlock { Text = "端口（留空使用当前默认端口）" });
            var portBox = new TextBox { Margin = new Thickness(0, 3, 0, 8) };
            manual.Children.Add(portBox);
            var manualButton = new Button
            {
                Content = "验证并连接",
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            manualButton.Click += (sender, args) =>
            {
                var host = (hostBox.Text ?? "").Trim();
                var portText = (portBox.Text ?? "").Trim();
                // Only a literal IPv6 address is allowed to contain colons; it is bracketed later
                // when the URL is built.
                bool ipv6 = IPAddress.TryParse(host, out var parsed)
                    && parsed.AddressFamily == AddressFamily.InterNetworkV6;
                // Rejects empty text, embedded whitespace, URL delimiter characters, and
                // "host:port" typed into the host box. For example, "pc01:5175" fails here because
                // the colon is not part of a parsed IPv6 address.
                if (host.Length == 0
                    || host.Any(char.IsWhiteSpace)
                    || host.IndexOfAny(new[] { '/', '\\', '@', '?', '#' }) >= 0
                    || (host.Contains(":") && !ipv6))
                {
                    MessageBox.Show(this, "请输入主机名或 IP 地址。", "高级设置",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // A blank port keeps 5175. A failed int.TryParse sets port to 0, which the range
                // check then rejects, so text like "abc" and "0" both show the same message.
                int port = 5175;
                if (portText.Length > 0 && (!int.TryParse(portText, out port)
                    || port < 1 || port > 65535))
                {
                    MessageBox.Show(this, "端口必须是 1 到 65535 之间的数字。", "高级设置",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                ManualEndpoint = "http://" + (ipv6 ? "[" + host + "]" : host) + ":" + port;
                Choice = CajaConnectionChoice.Manual;
                DialogResult = true;
            };
            manual.Children.Add(manualButton);
            root.Children.Add(advanced);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            root.Children.Add(buttons);
            // The connect button exists only when there is something to select.
            if (hosts.Count > 0)
            {
                var connect = new Button
                {
                    Content = "连接所选主机",
                    MinWidth = 100,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                connect.Click += (sender, args) =>
                {
                    SelectedHost = list.SelectedItem as CajaDiscoveredHost;
                    // The click is ignored if the selection was cleared, so the dialog stays open.
                    if (SelectedHost == null)
                        return;
                    Choice = CajaConnectionChoice.Host;
                    DialogResult = true;
                };
                buttons.Children.Add(connect);
            }
            var retry = new Button { Content = "重新搜索", MinWidth = 85, Margin = new Thickness(0, 0, 8, 0) };
            // Retry also closes with a true DialogResult, so callers must read Choice to tell a
            // retry from an actual connection choice.
            retry.Click += (sender, args) => { Choice = CajaConnectionChoice.Retry; DialogResult = true; };
            buttons.Children.Add(retry);
            var cancel = new Button { Content = "取消", MinWidth = 65 };
            cancel.Click += (sender, args) => { Choice = CajaConnectionChoice.Cancel; DialogResult = false; };
            buttons.Children.Add(cancel);
        }
    }
}
