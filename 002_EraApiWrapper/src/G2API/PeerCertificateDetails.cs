/*
 * Plain data holder with public fields and no checks. Every string defaults to null and both
 * DateTime fields to DateTime.MinValue until they are set.
 */
using System;

namespace EraApiWrapper
{
    // attributes of a new peer certificate (G2_Server.Deployment.createPeerCertificate)
    public class PeerCertificateDetails
    {
        public string commonName;
        public string countryName;
        public string localityName;
        public string organizationName;
        public string organizationalUnitName;
        public string stateOrProvinceName;
        public DateTime validFrom;
        public DateTime validTo;
        public string certificationAuthorityPassPhrase;
        public string certificationAuthorityUuid;
        public string host;
        public string product;
        public string Description;
        public string Passphrase;
    }
}
