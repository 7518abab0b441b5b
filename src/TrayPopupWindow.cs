/*
 * Shows the tray popup, which mirrors TrayViewModel state and forwards user actions to callbacks
 * supplied by its owner. UpdateUI switches between a signed-out layout (login panel, plus an
 * unmarked account list when there are two or more accounts) and a signed-in layout
 * (connect/disconnect toggle, account text, network details, account list). ShowAtTrayIcon
 * refreshes the UI, shows the window off-screen to measure it, then moves it to the bottom-right
 * of the work area and activates it. Losing focus hides the window unless a press inside it is in
 * progress, and each action button hides the window before calling its callback.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using Ixviro.Desktop.Logging;
using Ixviro.Desktop.ViewModels;

namespace Ixviro.Desktop
{
    /// <summary>
    /// System Trayアイコンクリック時に表示されるポップアップウィンドウ
    /// </summary>
    public partial class TrayPopupWindow : Window
    {
        private readonly TrayViewModel _vm;
        /// <summary>
        /// All callbacks stay null until SetCallbacks runs. Every handler invokes them with ?., so
        /// a click before then only hides the window.
        /// </summary>
        private Action? _onToggleVpn;
        private Action? _onLogin;
        private Action? _onLogout;
        private Action? _onQuit;
        private Action<string, string>? _onNotify;
        private Action<string>? _onSwitchProfile;
        private Action? _onAddAccount;
        private Action? _onRefreshProfiles;
        /// <summary>
        /// Set by any mouse press inside the window until its release, and consumed by a
        /// Deactivated in between. Action handlers clear it before Hide so the press that
        /// triggered them is not carried into a later focus loss.
        /// </summary>
        private bool _clickedInside = false;

        public TrayPopupWindow(TrayViewModel vm)
        {
            // A null view model is rejected here because UpdateUI, called at the end of the
            // constructor, reads it immediately.
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));

            // Must run before UpdateUI, which sets the named controls that this call creates.
            InitializeComponent();

            // ウィンドウ内の任意の場所をクリックしたら FocusLost で閉じないようにする
            this.PreviewMouseDown += (s, e) => { _clickedInside = true; };
            // Both are tunnelling Preview events, so the window sees presses on any child control,
            // including buttons that mark the event handled.
            this.PreviewMouseUp += (s, e) => { _clickedInside = false; };

            // Fills the controls once so they hold valid content even before the first
            // ShowAtTrayIcon.
            UpdateUI();
        }

        /// <summary>
        /// コールバックを設定
        /// </summary>
        public void SetCallbacks(
            Action onToggleVpn,
            Action onLogin,
            Action onLogout,
            Action onQuit,
            Action<string, string> onNotify,
            Action<string>? onSwitchProfile = null,
            Action? onAddAccount = null,
            Action? onRefreshProfiles = null)
        {
            // Each call replaces every callback. Optional ones that are left out go back to null,
            // and their buttons then only hide the window.
            _onToggleVpn = onToggleVpn;
            _onLogin = onLogin;
            _onLogout = onLogout;
            _onQuit = onQuit;
            _onNotify = onNotify;
            _onSwitchProfile = onSwitchProfile;
            _onAddAccount = onAddAccount;
            _onRefreshProfiles = onRefreshProfiles;
        }

        /// <summary>
        /// Pushes the view model's current values into the controls directly. Later view model
        /// changes appear the next time this runs; ShowAtTrayIcon calls it before every show.
        /// </summary>
        public void UpdateUI()
        {
            var isVpnConnected = _vm.IsVpnConnected;
            var isLoggedIn = _vm.IsLoggedIn;

            var connectedColor = System.Windows.Media.Color.FromRgb(34, 197, 94);
            var disconnectedColor = System.Windows.Media.Color.FromRgb(107, 114, 128);
            var textColor = System.Windows.Media.Color.FromRgb(26, 26, 26);

            // The signed-out branch returns early. It collapses the toggle, network and logout
            // controls instead of updating them, so their contents keep whatever the last
            // signed-in pass set.
            if (!isLoggedIn)
            {
                // ログアウト状態
                StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(disconnectedColor);
                StatusText.Text = "Not Connected";
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(textColor);
                AccountText.Text = "";

                LoginPanel.Visibility = Visibility.Visible;
                ToggleButtonPanel.Visibility = Visibility.Collapsed;
                ToggleButton.Visibility = Visibility.Collapsed;
                NetworkSeparator.Visibility = Visibility.Collapsed;
                NetworkInfoPanel.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Collapsed;

                // 複数アカウントがある場合は切り替え候補を表示（選択中の印は付けない）
                if (_vm.Profiles != null && _vm.Profiles.Count > 1)
                {
                    SwitchAccountPanel.Visibility = Visibility.Visible;
                    // New ProfileInfo objects are bound instead of _vm.Profiles, so forcing
                    // IsCurrent to false here leaves the view model's own items untouched.
                    var profiles = _vm.Profiles
                        .Select(p => new Models.ProfileInfo
                        {
                            Id = p.Id,
                            Name = p.Name,
                            UserEmail = p.UserEmail,
                            IsCurrent = false
                        })
                        .ToList();
                    ProfilesList.ItemsSource = profiles;
                    return;
                }

                // With zero or one account while signed out, there is nothing to switch to, so the
                // panel is hidden. The signed-in branch shows it even for a single account.
                SwitchAccountPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // These are the signed-in controls. Whether the network section and the account list
            // appear is decided further down.
            LoginPanel.Visibility = Visibility.Collapsed;
            ToggleButtonPanel.Visibility = Visibility.Visible;
            ToggleButton.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Visible;

            // Only IsVpnConnected picks the branch, so any VpnStatus other than the connected
            // value, including an unknown one, shows "Disconnected" with a Connect button.
            if (isVpnConnected)
            {
                StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(connectedColor);
                StatusText.Text = "Connected";
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(textColor);
                ToggleButton.Content = "Disconnect";

                // 切断ボタンの外観に切り替え
                ToggleButton.Style = (Style)FindResource("DisconnectButtonStyle");
            }
            else
            {
                StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(disconnectedColor);
                StatusText.Text = "Disconnected";
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(textColor);
                ToggleButton.Content = "Connect";

                // 接続ボタンの外観に切り替え(グレー)
                ToggleButton.Style = (Style)FindResource("ToggleButtonStyle");
            }

            // An email that is null, empty or whitespace-only falls back to the generic label.
            AccountText.Text = !string.IsNullOrWhiteSpace(_vm.Email)
                ? _vm.Email
                : "Signed in";

            // ネットワーク情報（コンパクト表示）の更新
            // DNS/IPv4 は常に表示（コピー可能）、IPv6 は存在する場合のみ、かつ余白も詰める
            bool hasDns = !string.IsNullOrWhiteSpace(_vm.DnsDisplay);
            bool hasIPv4 = !string.IsNullOrWhiteSpace(_vm.IxviroIPv4);
            bool hasIPv6 = !string.IsNullOrWhiteSpace(_vm.IxviroIPv6);

            // The separator and panel appear if any one value exists. For example, with only an
            // IPv6 address the panel shows with empty DNS and IPv4 rows.
            bool anyNetData = hasDns || hasIPv4 || hasIPv6;
            NetworkSeparator.Visibility = anyNetData ? Visibility.Visible : Visibility.Collapsed;
            NetworkInfoPanel.Visibility = anyNetData ? Visibility.Visible : Visibility.Collapsed;

            if (hasDns)
            {
                DnsText.Text = _vm.DnsDisplay;
            }
            else
            {
                // Cleared explicitly so a value from an earlier call does not remain after the
                // view model drops it.
                DnsText.Text = string.Empty;
            }

            if (hasIPv4)
            {
                IPv4Text.Text = _vm.IxviroIPv4;
            }
            else
            {
                IPv4Text.Text = string.Empty;
            }

            if (hasIPv6)
            {
                IPv6Text.Text = _vm.IxviroIPv6;
                IPv6Button.Visibility = Visibility.Visible;
                IPv6Separator.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsing the button and its separator removes both the row and its spacing;
                // IPv6Text itself is left unchanged.
                IPv6Button.Visibility = Visibility.Collapsed;
                IPv6Separator.Visibility = Visibility.Collapsed;
            }

            // アカウント切り替えリストの更新
            if (_vm.Profiles != null && _vm.Profiles.Count > 0)
            {
                SwitchAccountPanel.Visibility = Visibility.Visible;
                // Signed in, the view model's collection is bound directly, with its IsCurrent
                // flags, and one account is enough to show the panel.
                ProfilesList.ItemsSource = _vm.Profiles;
                return;
            }

            SwitchAccountPanel.Visibility = Visibility.Collapsed;
        }

        public void ShowAtTrayIcon()
        {
            ClientLogger.Log("UI", "ShowAtTrayIcon: begin");

            // UIを最新の状態に更新してからサイズを確定させる
            UpdateUI();

            var workingArea = SystemParameters.WorkArea;

            // Avoid a flash at (0,0) by moving off-screen before Show.
            Left = -10000;
            Top = -10000;
            Show();
            // Measure after layout updates
            UpdateLayout();

            // If layout still reports zero, the declared Width and a fixed height of 350 are used
            // instead.
            var actualWidth = ActualWidth > 0 ? ActualWidth : Width;
            var actualHeight = ActualHeight > 0 ? ActualHeight : 350;

            // Tray popups typically grow upward. Keep the window within the non-taskbar work area.
            Left = workingArea.Right - actualWidth - 16;
            Top = workingArea.Bottom - actualHeight - 16;

            ClientLogger.Log("UI", $"ShowAtTrayIcon: position={Left},{Top} size={actualWidth}x{actualHeight}");

            // Ensure window is visible and active
            Show();
            // The window was already shown off-screen; activating it gives it focus, so a later
            // click elsewhere raises Deactivated and hides it.
            Activate();
            Focus();

            ClientLogger.Log("UI", $"ShowAtTrayIcon: shown, IsActive={IsActive}");
        }

        /// <summary>
        /// Handles focus loss by hiding the popup, except when a press that started inside the
        /// window is still held.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            // ウィンドウ内をクリックしてDeactivatedが発火した場合は非表示にしない（ボタンイベント保持）
            if (_clickedInside)
            {
                _clickedInside = false;
                ClientLogger.Log("UI", "TrayPopupWindow: Deactivated but click inside, keeping visible");
                return;
            }

            // フォーカスが外れたら自動的にアイコンのみに戻る
            ClientLogger.Log("UI", "TrayPopupWindow: Deactivated, hiding");
            Hide();
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ClientLogger.Log("UI", "ToggleButton_Click fired");
            _clickedInside = false; // クリック処理開始
            // Hide comes before the callback, so the popup is already gone when the action runs,
            // even if the callback blocks or opens another window.
            Hide();
            _onToggleVpn?.Invoke();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            ClientLogger.Log("UI", "Login_Click fired");
            _clickedInside = false;
            Hide();
            _onLogin?.Invoke();
        }

        private void CopyDns_Click(object sender, RoutedEventArgs e)
        {
            // Copies the view model's current value, not the text in the control, so the two can
            // differ if UpdateUI has not run since the last change.
            CopyToClipboard(_vm.DnsDisplay, "DNS");
        }

        private void CopyIPv4_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard(_vm.IxviroIPv4, "IPv4");
        }

        private void CopyIPv6_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard(_vm.IxviroIPv6, "IPv6");
        }

        /// <summary>
        /// Copy buttons do not hide the window. Null, empty or whitespace values return silently,
        /// with no clipboard change and no notification.
        /// </summary>
        private void CopyToClipboard(string? value, string label)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard. The exception is only logged, and the notification below is then
                // skipped.
                System.Windows.Clipboard.SetText(value);
                ClientLogger.Log("UI", $"Copied {label}: {value}");
                _onNotify?.Invoke("Ixviro", $"{label} をコピーしました");
            }
            catch (Exception ex)
            {
                ClientLogger.Log("UI", $"Copy failed: {ex.Message}");
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            ClientLogger.Log("UI", "Logout_Click fired");
            _clickedInside = false;
            Hide();
            _onLogout?.Invoke();
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            ClientLogger.Log("UI", "Quit_Click fired");
            _clickedInside = false;
            Hide();
            _onQuit?.Invoke();
        }

        private void ProfileItem_Click(object sender, RoutedEventArgs e)
        {
            // The profile id comes from the button's Tag. A click from anything that is not a
            // Button with a string Tag is ignored, and the window stays open.
            if (sender is System.Windows.Controls.Button button && button.Tag is string profileId)
            {
                ClientLogger.Log("UI", $"ProfileItem_Click fired: {profileId}");
                _clickedInside = false;
                Hide();
                _onSwitchProfile?.Invoke(profileId);
            }
        }

        private void AddAccount_Click(object sender, RoutedEventArgs e)
        {
            ClientLogger.Log("UI", "AddAccount_Click fired");
            _clickedInside = false;
            Hide();
            _onAddAccount?.Invoke();
        }
    }
}
