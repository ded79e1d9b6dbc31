namespace GameClient
{
    public static class GameTool
    {
        public static void DecryptData(byte[] data, uint length, uint seed)
        {
            // The script bundle's cipher is not part of this project: the bytes pass as they are.
        }

        /// <summary>
        /// Calls into the Android side; there is no Android here, so it gives default(T).
        /// </summary>
        public static T CallAndroidFunc<T>(string funcName)
        {
            return default(T);
        }
    }
}
