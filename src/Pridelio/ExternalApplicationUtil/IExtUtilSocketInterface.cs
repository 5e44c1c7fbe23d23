namespace Pridelio.ExternalApplicationUtil
{
    //Interface for socket classes used by Utils.
    //Provides functionality to connect and exchange data.
    public interface IExtUtilSocketInterface
    {
        void Start();
        void Stop();
        void Stop(int utilType);
        /// <summary>
        /// Only the first length bytes of data are sent; type selects the receiving util.
        /// </summary>
        bool Send(byte[] data, int length, int type);
        bool IsStarted();
    }
}
