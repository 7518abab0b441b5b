/*
 * Holds the tray's login, VPN, identity, network and account-list state, and raises
 * PropertyChanged through SetField, which skips values equal to the current one. Several setters
 * cascade: VpnStatus also notifies IsVpnConnected and VpnStatusText, HostName notifies DnsDisplay,
 * IxviroIPs is parsed into IxviroIPv4, IxviroIPv6 and HasIPs, and a change of IsLoggedIn to false
 * clears the current-profile marks. UpdateProfiles, ClearProfiles and ClearCurrentProfile change
 * the single Profiles collection in place and then raise its notifications explicitly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixviro.Desktop.ViewModels
{
    public class TrayViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        
        private bool _isLoggedIn = false;
        /// <summary>
        /// Compared against VpnIndicator constants. Any other value reads as not connected and
        /// produces the "Unknown" status text.
        /// </summary>
        private int _vpnStatus = VpnIndicator.Disconnected; // 0=切断, 1=接続
        private string? _email = null;
        private string? _userName = null;
        private string? _domain = null;
        private string? _hostName = null;
        private string? _ixviroIPs = null;
        private string? _ixviroIPv4 = null;
        private string? _ixviroIPv6 = null;
        private bool _hasIPs = false;
        
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                // Clearing happens only on a real change to false. Assigning false while already
                // false does nothing, because SetField returns false for equal values.
                if (SetField(ref _isLoggedIn, value) && !value)
                {
                    ClearCurrentProfile();
                }
            }
        }

        public int VpnStatus
        {
            get => _vpnStatus;
            set
            {
                // Dependent properties are notified only after a real change, so bindings to
                // IsVpnConnected and VpnStatusText refresh together with VpnStatus.
                if (SetField(ref _vpnStatus, value))
                {
                    OnPropertyChanged(nameof(IsVpnConnected));
                    OnPropertyChanged(nameof(VpnStatusText));
                }
            }
        }

        public string? Email
        {
            get => _email;
            set => SetField(ref _email, value);
        }

        public string? UserName
        {
            get => _userName;
            set => SetField(ref _userName, value);
        }

        public string? Domain
        {
            get => _domain;
            set => SetField(ref _domain, value);
        }

        public string? HostName
        {
            get => _hostName;
            set
            {
                if (SetField(ref _hostName, value))
                {
                    OnPropertyChanged(nameof(DnsDisplay));
                }
            }
        }

        public string? IxviroIPs
        {
            get => _ixviroIPs;
            set
            {
                if (SetField(ref _ixviroIPs, value))
                {
                    // IxviroIPv4, IxviroIPv6 and HasIPs are rewritten from this list whenever it
                    // changes, overwriting any value set on them directly.
                    UpdateIpFields(value);
                }
            }
        }

        public string? IxviroIPv4
        {
            get => _ixviroIPv4;
            set => SetField(ref _ixviroIPv4, value);
        }

        public string? IxviroIPv6
        {
            get => _ixviroIPv6;
            set => SetField(ref _ixviroIPv6, value);
        }

        public bool HasIPs
        {
            get => _hasIPs;
            set => SetField(ref _hasIPs, value);
        }

        private string? _backendState;
        public string? BackendState
        {
            get => _backendState;
            set => SetField(ref _backendState, value);
        }

        private string? _interactiveLoginUrl;
        public string? InteractiveLoginUrl
        {
            get => _interactiveLoginUrl;
            set => SetField(ref _interactiveLoginUrl, value);
        }

        private long _nodeId = 0;
        public long NodeId
        {
            get => _nodeId;
            set => SetField(ref _nodeId, value);
        }

        private string _currentProfileId = string.Empty;
        public string CurrentProfileId
        {
            get => _currentProfileId;
            set => SetField(ref _currentProfileId, value);
        }

        /// <summary>
        /// UpdateProfiles and the clear methods keep this instance and change its items, so
        /// anything bound to the collection receives its item-level change events.
        /// </summary>
        private ObservableCollection<Models.ProfileInfo> _profiles = new ObservableCollection<Models.ProfileInfo>();
        public ObservableCollection<Models.ProfileInfo> Profiles
        {
            get => _profiles;
            set
            {
                if (SetField(ref _profiles, value))
                {
                    OnPropertyChanged(nameof(HasMultipleProfiles));
                }
            }
        }

        /// <summary>
        /// Reads the field directly. Only the Profiles setter, UpdateProfiles and ClearProfiles
        /// raise a notification for this property.
        /// </summary>
        public bool HasMultipleProfiles => _profiles.Count > 1;

        public bool IsVpnConnected => _vpnStatus == VpnIndicator.Connected;
        public string VpnStatusText => _vpnStatus switch
        {
            VpnIndicator.Disconnected => "Internet Security Disconnected",
            VpnIndicator.Connected => "Internet Security Connected",
            _ => "Internet Security Unknown"
        };

        /// <summary>
        /// Removes every trailing dot, so "host.example." becomes "host.example". Null or
        /// whitespace gives null, which the popup treats as no DNS value.
        /// </summary>
        public string? DnsDisplay => string.IsNullOrWhiteSpace(_hostName)
            ? null
            : _hostName.TrimEnd('.');

        /// <summary>
        /// IP文字列からIPv4とIPv6を抽出してフィールドを更新
        /// </summary>
        private void UpdateIpFields(string? value)
        {
            string? ipv4 = null;
            string? ipv6 = null;

            if (!string.IsNullOrWhiteSpace(value))
            {
                var ips = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var ip in ips)
                {
                    var trimmed = ip.Trim();
                    // RemoveEmptyEntries keeps whitespace-only pieces between commas; Trim turns
                    // them empty and they are skipped here.
                    if (string.IsNullOrEmpty(trimmed))
                        continue;

                    // IPv4: ドットを含み、コロンを含まない
                    if (trimmed.Contains(".") && !trimmed.Contains(":"))
                    {
                        if (ipv4 == null)
                            ipv4 = trimmed;
                    }
                    // IPv6: コロンを含む
                    else if (trimmed.Contains(":"))
                    {
                        if (ipv6 == null)
                            ipv6 = trimmed;
                    }
                }
            }

            // Assigned through the properties so each one raises its own PropertyChanged, but only
            // when its value actually changes.
            IxviroIPv4 = ipv4;
            IxviroIPv6 = ipv6;
            HasIPs = !string.IsNullOrEmpty(ipv4) || !string.IsNullOrEmpty(ipv6);
        }

        /// <summary>
        /// Replaces the list contents in place, so IsLoggedIn must already be set. Signed out, each
        /// item is copied with IsCurrent false and currentProfileId is ignored; signed in, the
        /// given objects are added as they are.
        /// </summary>
        public void UpdateProfiles(IEnumerable<Models.ProfileInfo> profiles, string? currentProfileId)
        {
            _profiles.Clear();
            foreach (var profile in profiles)
            {
                if (!IsLoggedIn)
                {
                    _profiles.Add(new Models.ProfileInfo
                    {
                        Id = profile.Id,
                        Name = profile.Name,
                        UserEmail = profile.UserEmail,
                        IsCurrent = false
                    });
                }
                else
                {
                    _profiles.Add(profile);
                }
            }

            CurrentProfileId = IsLoggedIn ? currentProfileId : string.Empty;
            // Raised by hand because the collection instance does not change, so SetField would
            // report no change.
            OnPropertyChanged(nameof(Profiles));
            OnPropertyChanged(nameof(HasMultipleProfiles));
        }

        public void ClearProfiles()
        {
            _profiles.Clear();
            CurrentProfileId = string.Empty;
            OnPropertyChanged(nameof(Profiles));
            OnPropertyChanged(nameof(HasMultipleProfiles));
        }

        /// <summary>
        /// Replacing an item makes the ObservableCollection raise a change for that index, which a
        /// list bound to it picks up. Editing IsCurrent on the existing object would not go through
        /// the collection at all.
        /// </summary>
        public void ClearCurrentProfile()
        {
            for (int i = 0; i < _profiles.Count; i++)
            {
                if (_profiles[i].IsCurrent)
                {
                    var p = _profiles[i];
                    _profiles[i] = new Models.ProfileInfo
                    {
                        Id = p.Id,
                        Name = p.Name,
                        UserEmail = p.UserEmail,
                        IsCurrent = false
                    };
                }
            }

            CurrentProfileId = string.Empty;
            OnPropertyChanged(nameof(Profiles));
        }

        /// <summary>
        /// When no name is passed, CallerMemberName supplies the calling member's name, which is
        /// the property when called from a setter.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // Uses EqualityComparer<T>.Default, so strings compare by value and the profile
            // collection by reference. An equal assignment raises nothing and returns false, which
            // stops the cascades in the setters.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
