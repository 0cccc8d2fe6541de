/*
 * Holds an RSA public key as a Base64 modulus and exponent. Both are const, so their values are
 * copied into any assembly that references them when it is compiled.
 */
namespace RevitElementHub.Licensing
{
    internal static class LicensePublicKey
    {
        public const string Modulus =
            "vaim/XJxG9aaGwuqfRgvzIZQ6ODaO3H45n8xiWrADk/oJck0eI11TN+nAXeLtEB7nxLKojF/XOjW0kllYHQ56LC2PeVZhzYXidgHdK3QSqPbwQf3N9tOhwG5S1reAL1zBXcUMo44wPFb4mZdgm9OOHSY0TEmBuUT5sgvM7k0oyXXISIBKf9mCD+7Er4SCK9fdBsoEvcWsAz5L74/ZL7Zav9J9wnq0ODT0r3NA4GCPO18U2ua2TdOw6TxkJkMl2bfV6OhzpCcbp1KOM4PyQF2QBV3r3uxo4Kafdzhr3SlPE3iPqRXsGKfOXbRDe8Gqy8Q1dZHlEU3NouGH7DVpeUFBQ==";
        public const string Exponent = "AQAB";
    }
}
