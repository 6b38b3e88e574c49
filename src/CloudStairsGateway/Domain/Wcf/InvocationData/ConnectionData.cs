/*
 * Carries what the messaging client needs to connect, as returned by the master's
 * GetConnectionData: client id, host, port, user, password and expected certificates. It is a WCF
 * data contract with private setters, so the serializer can fill it while code outside the class
 * cannot change it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace CloudStairsGateway.Domain.Wcf.InvocationData
{
    [DataContract]
    public class ConnectionData
    {
        public ConnectionData(string clientId, string host, int port, string user, string password, IEnumerable<X509Certificate2> expectedCertificates = null)
        {
            ClientId = clientId;
            Host = host;
            Port = port;
            User = user;
            Password = password;

            // Copies the given sequence into a new array, so later changes to the caller's
            // collection don't show here. From this constructor, null becomes an empty array.
            ExpectedCertificates = expectedCertificates != null
                ? new List<X509Certificate2>(expectedCertificates).ToArray()
                : new X509Certificate2[0];
        }

        [DataMember]
        public string ClientId { get; private set; }
        [DataMember]
        public int Port { get; private set; }
        [DataMember]
        public string Host { get; private set; }
        [DataMember]
        public string User { get; private set; }
        [DataMember]
        public string Password { get; private set; }
        [DataMember]
        public X509Certificate2[] ExpectedCertificates { get; private set; }
    }
}
