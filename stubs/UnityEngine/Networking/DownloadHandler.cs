// Stands in for part of the Unity engine: UnityEngine.Networking's download handlers, which keep what a request received.
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        private byte[] _data;

        internal DownloadHandler()
        {
        }

        public string text => _data == null ? null : Encoding.UTF8.GetString(_data);

        // Takes the received bytes; returns why they could not be processed, or null when they could.
        internal virtual string ReceiveData(byte[] data)
        {
            _data = data;
            return null;
        }
    }
}
