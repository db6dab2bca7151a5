namespace BelvaZo
{
    public class Constants
    {
        public const string APPNAME = "BelvaZo";
        public const string APPVERSION = "1.6.9";
        public const string COPYRIGHT = "Copyright © 2023";

        public const int OK = 0;
        /// <summary>
        /// IPC.Message starts responseCode at this value, so an unanswered message is neither OK
        /// nor negative, and its FormatError returns null.
        /// </summary>
        public const int UNINITIALIZED = 987654321;
        public const int ERR_INVALIDPARAM = -100;
        public const int ERR_TIMEOUT = -101;
        public const int ERR_NOTEXIST = -102;
        public const int ERR_NETWORK =  -103;
        public const int ERR_SERVER = -104;
        public const int ERR_MESSAGE = -105;
        public const int ERR_UNKNOWN = -999;

        /*
         * 
         * MessageBoxEx extended return values
         * Values between 100 and 20000 (exclusive) are reserved for system use.
         * 
         * https://www.autoitscript.com/autoit3/docs/functions/MsgBox.htm
         */
        public const int ERR_BITLOCKER_LOCAL_POLICY = 983297;
    }
}
