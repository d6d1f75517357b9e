using System;
using System.IO;
using System.Text;

using Zalbevan;

/// <summary>
/// Where the token cache lives: one protected file in the user's Zalbevan data directory.
/// </summary>
internal static partial class TokenCachePersistence
{
    static TokenCachePersistence()
    {
        TokenCachePersistence.filePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "CloudTokenCache.bin");
        TokenCachePersistence.TokenCacheEntropy = Encoding.UTF8.GetBytes("Zalbevan.Cloud.Msal.TokenCache");
    }
}
