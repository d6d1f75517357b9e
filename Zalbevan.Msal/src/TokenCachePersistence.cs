/*
 * Keeps an MSAL user token cache in one file, encrypted through ProtectedDataHelper with a fixed
 * entropy value. Bind hooks the cache so the file is reloaded before each cache access and
 * rewritten after an access that changed the cache. A shared lock keeps reads and writes from
 * overlapping inside the process.
 */
using System;
using System.IO;

using Zalbevan;
using EvteFen;

using Microsoft.Identity.Client;

internal static partial class TokenCachePersistence
{
    private static readonly String filePath;

    private static readonly Object fileLock = new();

    private static readonly Byte[] TokenCacheEntropy;

    public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        lock (TokenCachePersistence.fileLock)
        {
            try
            {
                // A missing file passes null, the same input the failure path below uses.
                args.TokenCache.DeserializeMsalV3(
                    File.Exists(TokenCachePersistence.filePath)
                    ? ProtectedDataHelper.Unprotect(File.ReadAllBytes(TokenCachePersistence.filePath), TokenCachePersistence.TokenCacheEntropy)
                    : null);
            }
            catch (Exception ex)
            {
                // A file that cannot be opened or read starts from an empty cache as well.
                Tracer.Warning(ex, "The token cache cannot be read");
                args.TokenCache.DeserializeMsalV3(null);
            }
        }
    }

    public static void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // if the access operation resulted in a cache update
        if (args.HasStateChanged)
        {
            lock (TokenCachePersistence.fileLock)
            {
                // The whole serialized cache is encrypted and replaces the file, but only after an
                // access that changed the cache.
                IoHelpers.WriteBinaryFile(TokenCachePersistence.filePath, ProtectedDataHelper.Protect(args.TokenCache.SerializeMsalV3(), TokenCachePersistence.TokenCacheEntropy));
            }
        }
    }

    internal static void Bind(ITokenCache tokenCache)
    {
        tokenCache.SetBeforeAccess(TokenCachePersistence.BeforeAccessNotification);
        tokenCache.SetAfterAccess(TokenCachePersistence.AfterAccessNotification);
    }
}
