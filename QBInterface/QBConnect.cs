/*
 * Exposes two read-only static strings, AppID and AppName, each returned from its own private
 * static field holding identical text.
 */
namespace QBInterface
{
    class QBConnect
    {
        static private string _strAppID = "Prirelix Checkout Professional";
        static public string AppID
        {
            get
            {
                return _strAppID;
            }
        }
        static private string _strAppName = "Prirelix Checkout Professional";
        static public string AppName
        {
            get
            {
                return _strAppName;
            }
        }
    }
}
