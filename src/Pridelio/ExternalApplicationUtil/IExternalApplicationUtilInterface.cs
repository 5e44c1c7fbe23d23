/*
 * Declares operations to start, stop, configure through a Hashtable of properties and pass bytes
 * to a util identified by an integer id, each addressed by classroom and destination objects.
 */
using System.Collections;

namespace Pridelio.ExternalApplicationUtil
{
    public interface IExternalApplicationUtilInterface
    {
        void Start(int utilId, object classroom, object destination);
        void Stop(int utilId, object classroom, object destination);
        void Properties(int utilId, object classroom, object destination, Hashtable properties);
        void PassData(byte[] data, object classroom, object destination);
        /// <summary>
        /// Unlike the overload above, this one also names the target util id.
        /// </summary>
        void PassData(byte[] data, int utilId, object classroom, object destination);
    }
}
