namespace Ixviro.Desktop.ViewModels
{
    /// <summary>
    /// Values of TrayViewModel.VpnStatus.
    /// </summary>
    public static class VpnIndicator
    {
        public const int Disconnected = 0;
        public const int Connected = 1;
        public const int Warning = 2;
    }
}
