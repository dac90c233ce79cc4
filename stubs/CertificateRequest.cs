// Stand-in de System.Security.Cryptography.CertificateRequest, que Mono 6.8 no
// tiene. Solo se compila fuera de Windows. Hace un certificado autofirmado RSA
// de verdad, con su clave, usando Mono.Security.
using System;
using System.Security.Cryptography;
using Mono.Security.X509;

namespace System.Security.Cryptography.X509Certificates
{
    sealed class CertificateRequest
    {
        readonly string nombre;
        readonly RSA clave;
        readonly HashAlgorithmName hash;

        /// <summary>
        /// The padding argument is ignored here, unlike the public class, which signs with it. This
        /// CreateSelfSigned also does not reject an end date before the start date.
        /// </summary>
        public CertificateRequest(string nombre, RSA clave, HashAlgorithmName hash, RSASignaturePadding relleno)
        {
            this.nombre = nombre; this.clave = clave; this.hash = hash;
        }

        public X509Certificate2 CreateSelfSigned(DateTimeOffset desde, DateTimeOffset hasta)
        {
            byte[] serie = new byte[16];
            using (RandomNumberGenerator azar = RandomNumberGenerator.Create()) azar.GetBytes(serie);
            serie[0] &= 0x7f;
            X509CertificateBuilder constructor = new X509CertificateBuilder(3)
            {
                SerialNumber = serie,
                IssuerName = nombre,
                SubjectName = nombre,
                NotBefore = desde.UtcDateTime,
                NotAfter = hasta.UtcDateTime,
                SubjectPublicKey = clave,
                Hash = hash.Name,
            };
            byte[] crudo = constructor.Sign(clave);
            PKCS12 p12 = new PKCS12 { Password = "" };
            p12.AddCertificate(new Mono.Security.X509.X509Certificate(crudo));
            p12.AddPkcs8ShroudedKeyBag(clave);
            return new X509Certificate2(p12.GetBytes(), "", X509KeyStorageFlags.Exportable);
        }
    }
}
