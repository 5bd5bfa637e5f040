/*
 * Names the native library files that the DllImport declarations in this namespace load.
 */
namespace WelvaLin.TMPEngine
{
    #region Define
    internal static class Define
    {
        public const string TileMapEngine = "TileMapEngine_64.dll";
        public const string TransferEngine = "INetTransferEngineEx_64.dll";
        public const string Base = "Y_Base_64.dll";
    }
    #endregion
}
