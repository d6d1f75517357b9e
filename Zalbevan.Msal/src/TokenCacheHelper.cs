/*
 * Persists the MSAL user token cache in a single file. Before each cache access the file is read,
 * unprotected with _Entropy and loaded into the cache. After an access that changed state, the
 * cache is serialized, protected and written back. Both steps lock _FileLock, so reads and writes
 * of the file never overlap within this process. Bind must be called on a cache before either step
 * runs for it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Zalbevan;
using EvteFen;
using Microsoft.Identity.Client;

internal static class TokenCacheHelper
{
    private static readonly string _FilePath;
    private static readonly object _FileLock;
    private static readonly byte[] _Entropy;

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "All exceptions must be handled")]
    public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        lock (_FileLock)
        {
            try
            {
                // Reading the cache file
                args.TokenCache.DeserializeMsalV3(File.Exists(_FilePath)
                    ? ProtectedDataHelper.Unprotect(File.ReadAllBytes(_FilePath), _Entropy)
                    : null);
            }
            catch (Exception)
            {
                // An unreadable file leaves the cache empty.
                args.TokenCache.DeserializeMsalV3(null);
            }
        }
    }

    public static void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // Skipping unchanged caches means a read-only access never rewrites the file.
        if (!args.HasStateChanged)
        {
            return;
        }

        lock (_FileLock)
        {
            // Reflecting the changes in the persistence store
            IoHelpers.WriteBinaryFile(_FilePath, ProtectedDataHelper.Protect(args.TokenCache.SerializeMsalV3(), _Entropy));
        }
    }

    internal static void Bind(ITokenCache cache)
    {
        cache.SetBeforeAccess(BeforeAccessNotification);
        cache.SetAfterAccess(AfterAccessNotification);
    }
}
