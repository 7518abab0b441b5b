/*
 * Checks rules that need neither a daemon nor an AppHost. TrayViewModel derives display properties
 * from the raw address list, the status number and the host name. LoginState.With decides what
 * happens to parameters left out, and TokenRelay.ExtractToken reads a token from command-line
 * arguments.
 */
using System.Collections.Immutable;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.ViewModels;
using Xunit;

namespace Ixviro.Desktop.Tests
{
    /// <summary>
    /// Rules that need no daemon: the popup's view model, LoginState.With and link parsing.
    /// </summary>
    public class ViewModelAndRuleTests
    {
        [Fact]
        public void AddressListSplitsIntoIPv4AndIPv6AndClearsWhenEmpty()
        {
            // Position in the list does not decide the address family: the IPv6 entry comes first,
            // and of the two IPv4 entries the first one is shown.
            var vm = new TrayViewModel { IxviroIPs = "fd80::3e9, 100.80.3.233, 100.80.3.234" };

            Assert.Equal("100.80.3.233", vm.IxviroIPv4);
            Assert.Equal("fd80::3e9", vm.IxviroIPv6);
            Assert.True(vm.HasIPs);

            // An empty list clears both derived addresses rather than keeping the previous ones.
            vm.IxviroIPs = "";
            Assert.Null(vm.IxviroIPv4);
            Assert.Null(vm.IxviroIPv6);
            Assert.False(vm.HasIPs);
        }

        /// <summary>
        /// VpnStatus is a plain int compared against VpnIndicator constants. Warning reads as
        /// Unknown and counts as not connected.
        /// </summary>
        [Theory]
        [InlineData(VpnIndicator.Disconnected, "Internet Security Disconnected", false)]
        [InlineData(VpnIndicator.Connected, "Internet Security Connected", true)]
        [InlineData(VpnIndicator.Warning, "Internet Security Unknown", false)]
        public void VpnStatusTextFollowsTheIndicator(int status, string text, bool connected)
        {
            var vm = new TrayViewModel { VpnStatus = status };

            Assert.Equal(text, vm.VpnStatusText);
            Assert.Equal(connected, vm.IsVpnConnected);
        }

        [Fact]
        public void DnsDisplayDropsTheTrailingDot()
        {
            Assert.Equal("vm.corp.example", new TrayViewModel { HostName = "vm.corp.example." }.DnsDisplay);
            // A whitespace host name gives no display value at all rather than an empty string.
            Assert.Null(new TrayViewModel { HostName = " " }.DnsDisplay);
        }

        [Fact]
        public void WithKeepsLeftOutStringsUnlessNullValuesAreAsked()
        {
            var state = new LoginState(true, "bob", "bob@corp.example", "corp.example", "vm.corp.example.",
                ImmutableArray.Create("100.80.3.233"), "Running", null, 1001, true);

            var kept = state.With(isLoggedIn: false);
            Assert.False(kept.IsLoggedIn);
            Assert.Equal("bob@corp.example", kept.Email);
            Assert.Equal("Running", kept.BackendState);

            // With useNullValues, string parameters left out, such as Email, HostName and
            // BackendState, become null, while NodeId and the address list keep their values.
            var cleared = state.With(isLoggedIn: false, userName: "eve", useNullValues: true);
            Assert.Equal("eve", cleared.UserName);
            Assert.Null(cleared.Email);
            Assert.Null(cleared.HostName);
            Assert.Null(cleared.BackendState);
            Assert.Equal(1001, cleared.NodeId);
            Assert.Single(cleared.IxviroIps);
        }

        [Theory]
        [InlineData(new[] { "SolnoNor.exe", "ixviro://signin?token=abc%20123&x=1" }, "abc 123")]
        [InlineData(new[] { "SolnoNor.exe", "ixviro://signin?x=1" }, null)]
        [InlineData(new[] { "SolnoNor.exe", "--token=abc" }, null)]
        public void ExtractTokenReadsTheTokenOfTheFirstLink(string[] args, string? expected)
        {
            Assert.Equal(expected, TokenRelay.ExtractToken(args));
        }
    }
}
