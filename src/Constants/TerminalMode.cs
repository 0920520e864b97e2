namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    /// <summary>
    /// Uppercase string codes for terminal modes, kept as constants so every use shares one exact
    /// spelling.
    /// </summary>
    public static class TerminalMode
    {
        public const string Mfy = "MFY";
        public const string DrkDes = "DRKDES";
        public const string Expo = "EXPO";
        public const string DTExpo = "DTEXPO";
        public const string DTRunner = "DTRUNNER";
        public const string Presenter = "PRESENTER";
        public const string MiniOrb = "MINIORB";
        public const string DTRExpo = "DTREXPO";
    }
}
