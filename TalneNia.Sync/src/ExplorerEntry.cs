using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Provider;

namespace TalneNia.Sync;

/// <summary>
/// THE ITEMS IN EXPLORER'S SIDEBAR
///
/// The same provider that puts OneDrive or Google Drive into the sidebar
/// with its own icon; what lands there is the sync service's working
/// folder, under the label the service passes in.
/// </summary>
public static class ExplorerEntry
{
    /// <summary>ID the provider entry has for the account: product, Windows user name and account key.</summary>
    public static string IdFor(string accountKey) => "TalneNia!" + Environment.UserName + "!" + accountKey;

    /// <summary>
    /// Registers the folder as the account's entry in the sidebar; false
    /// if Windows refused. The account key is stored as the entry's
    /// context, passed as a UTF-8 buffer.
    /// </summary>
    public static async Task<bool> RegisterAsync(string root, string accountKey, string displayName,
                                                 string iconPath)
    {
        try
        {
            // Registration takes a StorageFolder, not a path, so the folder must already exist; if
            // it does not, this throws and the method returns false.
            var folder = await StorageFolder.GetFolderFromPathAsync(root);
            // Partial hydration fetches bytes as they are read; AlwaysFull population means the
            // whole listing is present up front, with no enumeration on demand.
            StorageProviderSyncRootManager.Register(new StorageProviderSyncRootInfo
            {
                Id = IdFor(accountKey),
                Path = folder,
                DisplayNameResource = displayName,                 // "My Lorrorix", as the service names it
                IconResource = iconPath,
                HydrationPolicy = StorageProviderHydrationPolicy.Partial,
                HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
                PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
                InSyncPolicy = StorageProviderInSyncPolicy.FileCreationTime
                             | StorageProviderInSyncPolicy.DirectoryCreationTime,
                Version = "1.0",
                ShowSiblingsAsGroup = false,
                HardlinkPolicy = StorageProviderHardlinkPolicy.None,
                RecycleBinUri = null,
                Context = CryptographicBuffer.ConvertStringToBinary(accountKey, BinaryStringEncoding.Utf8),
            });
            return true;
        }
        catch (Exception) { return false; }
    }

    public static void Unregister(string accountKey)                      // only if the account goes away
    {
        // Failures are swallowed, so removing an account that was never registered does nothing.
        try { StorageProviderSyncRootManager.Unregister(IdFor(accountKey)); }
        catch (Exception) { }
    }

    /// <summary>Is the account still in the sidebar?</summary>
    public static bool IsRegistered(string accountKey)
    {
        try
        {
            // IdFor includes the current Windows user name, so only this user's entry can match.
            foreach (var root in StorageProviderSyncRootManager.GetCurrentSyncRoots())
                if (root.Id == IdFor(accountKey)) return true;
            return false;
        }
        catch (Exception) { return false; }
    }
}
