/*
 * Holds fixed update settings as compile-time constants: a version, provider name, base address,
 * minimum launcher version, repository name and an RSA public key.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class LegacyUpdateConfig
{
    internal const string Version = "0.8.0";
    internal const string Provider = "cloudflare";
    internal const string BaseUrl = "https://updates.example";
    internal const string MinimumLauncherVersion = "0.8.0";
    internal const string Repository = "example-owner/example-repo";
    /// <summary>
    /// RSA public key in XML form, made of a base64 modulus and exponent; with no private part, it
    /// can only verify signatures or encrypt.
    /// </summary>
    internal const string PublicKeyXml = "<RSAKeyValue><Modulus>trh10VU345nJcZdtyTU1txP3fB7mR080jz2jl7DFXYK2S21LLEHfGx5/zrZ2Rdr4TJuXQZ/y2AyM4fCJmwDirEhsvQb+ETjsSnfcfd7WC5Nz5HZlm5uOCNcNUYrLegn3uArrMQniSrnbtRx6Mopm7B7yFxnkPyYEL9sd7YqAeuAUR0smhgCEibcS37d3lqlaUlgo18XjlCDZAlvUiW7dPlY6x7v1M74s4xYK1N5CyCP9/eOKA163kNewKiqpm2e5QuOt19nwBiw1nvpQ8929+TVxXdtUy2KemtYb8CmgfGNez1CM/HQvEDW7UOBD+KeXngkjnuXzOY5Na6TLlSDEMQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
