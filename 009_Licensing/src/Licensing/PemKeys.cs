/*
 * Holds a PEM-encoded public key as an internal compile-time string constant.
 */
namespace Licensing
{
    internal static class PemKeys
    {
        [Bytes(1)]
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA09f+qC84hYO9PQxlWSIZ\nh3z3KRdMcPrH0n9pltNW+hbGi2FlDrM+kliULl4j5OmuaFfWSIgHk0qxQwb65dLZ\nhkhqIow/8UEDanz4aR7E+lr/qIA5h+f00re6C0sCwJUNBaFpZW5ONizOVi9cfRHH\n+WpMl6TSrWnxK+scDO45xYPuFvK4Yy29PuqK5iSQc7KZ9QbtNOFRfgpz9co6yvdU\nyqfmVFtcpNlP6qXYWeOlmetYL1jVUubqQ8REhzIL5rvftNkqEkFmKlC/tmRYwoCR\nhK2tKC0YKI5eRMqANf5+uL0RZyKI9u9FyhBwm6D2epjD70hy2jruW5JqfZwdlP5u\n9wIDAQAB\n-----END PUBLIC KEY-----\n";
    }
}
